/*
 * Runs a staged construction site for a siege engine. It keeps its progress in watched attributes
 * (stage, strike count, and deposit trees keyed by stage and material slot), which sync to clients
 * so that the shape, the hints and the info text all read the same state. On the server,
 * OnInteract routes each use to one of several steps: deposit materials, repair, strike with the
 * stage tool, or finish. CompleteStage advances the stage and Finish spawns the result entity.
 * Damage from hits, damage sources and fire all go through SiegeHp with MaxHp as the cap, and
 * Break is called when SiegeHp.Damage reports true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BraveRia;

public partial class EntityOnagerSite : Entity
{
    /// <summary>
    /// Watched-attribute keys. Values stored under them sync to clients, and KStage changes trigger
    /// a shape rebuild through the listener set up in Initialize.
    /// </summary>
    const string KStage = "lhosStage";
    const string KStrikes = "lhosStrikes";
    const string KDep = "lhosDep";
    const string KDepCode = "lhosDepCode";
    const string KDepBy = "lhosDepBy";

    /// <summary>
    /// Defaults only; Initialize replaces both from the entity type attributes.
    /// </summary>
    public OnagerSiteProps P = new OnagerSiteProps();
    public SiegeHpProps D = new SiegeHpProps();

    /// <summary>
    /// Server-side strike throttle keyed by the interacting entity id. It is kept in memory only,
    /// so it starts empty after every load.
    /// </summary>
    readonly Dictionary<long, long> lastStrike = new Dictionary<long, long>();

    // общие атрибуты — и сервер, и клиент читают этот счётчик при постановке модели
    public int Stage
    {
        get => WatchedAttributes.GetInt(KStage);
        set => WatchedAttributes.SetInt(KStage, value);
    }

    public int Strikes
    {
        get => WatchedAttributes.GetInt(KStrikes);
        set => WatchedAttributes.SetInt(KStrikes, value);
    }

    // hp последней стадии, не неразрушаемая заготовка: закладка это строительство,
    // а не укрепление, палить и ломать её должно
    public float MaxHp => D.BaseHp + D.HpPerStage * Math.Min(Stage, P.Stages.Length);

    public override bool IsInteractable => true;

    /// <summary>
    /// The culling sphere is three times the base radius.
    /// </summary>
    public override double FrustumSphereRadius => base.FrustumSphereRadius * 3;

    /// <summary>
    /// Parses P from the whole attribute tree and D from its "durability" subtree. If Attributes is
    /// null, both fall back to new defaults, and a null Stages array becomes empty so later
    /// indexing is safe.
    /// </summary>
    public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        base.Initialize(properties, api, InChunkIndex3d);
        P = properties.Attributes?.AsObject<OnagerSiteProps>() ?? new OnagerSiteProps();
        P.Stages ??= new OnagerSiteStage[0];
        D = properties.Attributes?["durability"].AsObject<SiegeHpProps>() ?? new SiegeHpProps();
        // HP is seeded only when no value is stored yet, so a site reloaded from save keeps its
        // damage.
        if (api.Side == EnumAppSide.Server && !WatchedAttributes.HasAttribute(SiegeHp.KHp))
        {
            SiegeHp.Set(this, MaxHp);
        }

        // A stage change hides different elements and asks different questions, so it forces a
        // re-tesselation and invalidates the help cache by setting helpStage to -1.
        WatchedAttributes.RegisterModifiedListener(KStage, () =>
        {
            MarkShapeModified();
            helpStage = -1;
        });
    }

    // клонируем, не мутируем: шейп ассета кэшируется и разделяется всеми закладками;
    // прячем по стадии
    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging)
    {
        // The result is then stripped of animations.
        entityShape = entityShape.Clone();
        entityShape.Animations = Array.Empty<Animation>();
        entityShape.AnimationsByCrc32 = new Dictionary<uint, Animation>();

        var hide = new HashSet<string>(StringComparer.Ordinal);
        if (P.HiddenAlways != null)
        {
            foreach (var h in P.HiddenAlways)
            {
                hide.Add(h);
            }
        }

        // Elements of the current stage and every later stage are hidden, so a stage's parts
        // appear only once it is completed. With Stage 1 of 3, stages 1 and 2 are hidden and only
        // stage 0 shows.
        for (int s = Math.Max(0, Stage); s < P.Stages.Length; s++)
        {
            if (P.Stages[s].Elements != null)
            {
                Collect(entityShape.Elements, P.Stages[s].Elements, hide);
            }
        }

        foreach (var name in hide)
        {
            entityShape.RemoveElementByName(name, StringComparison.Ordinal);
        }

        // When HideWheels is set, false is passed to EntityOnager.ApplyWheels.
        if (P.HideWheels)
        {
            EntityOnager.ApplyWheels(entityShape, false);
        }

        base.OnTesselation(ref entityShape, shapePathForLogging);
    }

    /// <summary>
    /// Walks the element tree depth-first. A pattern ending in '*' matches by ordinal prefix, so
    /// "arm*" matches "armLeft"; any other pattern must equal the name exactly. Children are always
    /// visited whether or not the parent matched, and the first matching pattern is enough for each
    /// element.
    /// </summary>
    static void Collect(ShapeElement[] els, string[] patterns, HashSet<string> into)
    {
        if (els == null)
        {
            return;
        }
        foreach (var el in els)
        {
            if (el == null || el.Name == null)
            {
                continue;
            }
            foreach (var pat in patterns)
            {
                if (pat.EndsWith("*") ? el.Name.StartsWith(pat[..^1], StringComparison.Ordinal) : el.Name == pat)
                {
                    into.Add(el.Name);
                    break;
                }
            }
            Collect(el.Children, patterns, into);
        }
    }

    // сложено: стадия, индекс материала -> код
    ITreeAttribute Dep => WatchedAttributes.GetOrAddTreeAttribute(KDep);
    /// <summary>
    /// DepCode keeps the last "class|code" deposited per slot, and DepBy keeps a per-slot tally for
    /// each "class|code". Key(2, 0) gives "s2m0".
    /// </summary>
    ITreeAttribute DepCode => WatchedAttributes.GetOrAddTreeAttribute(KDepCode);
    ITreeAttribute DepBy => WatchedAttributes.GetOrAddTreeAttribute(KDepBy);
    static string Key(int s, int m) => "s" + s + "m" + m;

    /// <summary>
    /// Reads through GetTreeAttribute rather than the GetOrAdd properties, so a lookup never
    /// creates the tree; a missing tree or key counts as 0.
    /// </summary>
    public int Have(int s, int m)
    {
        return WatchedAttributes.GetTreeAttribute(KDep)?.GetInt(Key(s, m)) ?? 0;
    }

    /// <summary>
    /// A null Materials array counts as complete, so whenever this returns false, Materials is
    /// non-null. Deposit relies on that.
    /// </summary>
    bool MaterialsDone(int s)
    {
        var st = P.Stages[s];
        if (st.Materials == null)
        {
            return true;
        }
        for (int i = 0; i < st.Materials.Length; i++)
        {
            if (Have(s, i) < st.Materials[i].Qty)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Server only. Left-click damages the site, or removes it outright on shift in creative.
    /// Right-click goes through the range check and then the stage steps. Exceptions are logged
    /// rather than rethrown.
    /// </summary>
    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
    {
        if (Api.Side != EnumAppSide.Server || !Alive)
        {
            return;
        }
        try
        {
            var byPlayer = (byEntity as EntityPlayer)?.Player as IServerPlayer;
            if (mode == EnumInteractMode.Attack)
            {
                if (byEntity.Controls.ShiftKey && byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
                {
                    Die(EnumDespawnReason.PickedUp);
                    return;
                }
                float dm = SiegeHp.Melee(D, itemslot);
                if (dm > 0 && SiegeHp.Damage(this, MaxHp, dm))
                {
                    Break(null);
                }
                return;
            }
            // Compares squared distances: UseRange² × 4 means a limit of twice UseRange, so a
            // UseRange of 3 rejects uses beyond 6 blocks.
            if (byEntity.Pos.XYZ.SquareDistanceTo(Pos.XYZ) > P.UseRange * P.UseRange * 4)
            {
                return;
            }
            // Reachable when an earlier Finish could not resolve the result type, so each later
            // use retries the spawn.
            if (Stage >= P.Stages.Length)
            {
                Finish(byPlayer);
                return;
            }
            int s = Stage;
            var st = P.Stages[s];
            var stack = itemslot?.Itemstack;
            if (!MaterialsDone(s))
            {
                // суй материал, инструментом стучать рано
                if (Deposit(s, itemslot, byPlayer))
                {
                    return;
                }
                if (Repair(itemslot, byPlayer))
                {
                    return;
                }
                SiegeHp.Err(byPlayer, "onagersite-need", Lang.GetL(byPlayer?.LanguageCode ?? "ru", st.Name ?? ""), MissingText(s, byPlayer?.LanguageCode));
                return;
            }
            // Repair is tried before the tool check, so a repair item is never mistaken for a
            // wrong tool.
            if (Repair(itemslot, byPlayer))
            {
                return;
            }
            // Tool is parsed case-insensitively into EnumTool. A null or unknown Tool fails the
            // parse, and the error key then falls back to "hammer".
            if (stack?.Collectible == null || !Enum.TryParse(st.Tool, true, out EnumTool need) || stack.Collectible.Tool != need)
            {
                SiegeHp.Err(byPlayer, "onagersite-needtool-" + (st.Tool ?? "hammer").ToLowerInvariant());
                return;
            }
            long now = World.ElapsedMilliseconds;
            // Strikes from the same entity less than 300 ms apart are ignored and do not wear the
            // tool.
            if (lastStrike.TryGetValue(byEntity.EntityId, out long prev) && now - prev < 300)
            {
                return;
            }
            lastStrike[byEntity.EntityId] = now;
            stack.Collectible.DamageItem(World, byEntity, itemslot);
            Strikes++;
            StrikeFx(need);
            if (Strikes >= st.Strikes)
            {
                CompleteStage(byPlayer);
            }
        }
        catch (Exception ex)
        {
            Api.Logger.Warning("[braveria] закладка онагра, ПКМ: {0}", ex);
        }
    }

    /// <summary>
    /// Returns whatever TryRepair returns, so a true result consumes the click even when HP did not
    /// rise. The message is sent only when it did.
    /// </summary>
    bool Repair(ItemSlot slot, IServerPlayer sp)
    {
        float was = SiegeHp.Get(this, MaxHp);
        if (!SiegeHp.TryRepair(this, D, MaxHp, slot, sp))
        {
            return false;
        }
        float now = SiegeHp.Get(this, MaxHp);
        if (now > was)
        {
            SiegeHp.Msg(sp, "onagersite-repaired", (int)Math.Ceiling(now), (int)MaxHp);
        }
        return true;
    }

    // в руке материал текущей стадии — отдать
    bool Deposit(int s, ItemSlot slot, IServerPlayer sp)
    {
        // Only the first slot with an outstanding need whose code matches the held stack is
        // filled, even if other slots would also match.
        var stack = slot?.Itemstack;
        if (stack == null)
        {
            return false;
        }
        var mats = P.Stages[s].Materials;
        for (int i = 0; i < mats.Length; i++)
        {
            int need = mats[i].Qty - Have(s, i);
            if (need <= 0 || !SiegeHp.Matches(mats[i].Code, stack))
            {
                continue;
            }
            // Takes at most what is still needed. With Qty 10, 4 already held and 32 in hand, 6
            // are taken and Have becomes 10.
            int take = Math.Min(need, stack.StackSize);
            // Code and class are read before TakeOut, because the slot can be emptied by it.
            string code = stack.Collectible.Code.ToString();
            string cls = stack.Class == EnumItemClass.Block ? "block" : "item";
            var gave = slot.TakeOut(take);
            slot.MarkDirty();
            if (gave == null)
            {
                return true;
            }
            Dep.SetInt(Key(s, i), Have(s, i) + gave.StackSize);
            DepCode.SetString(Key(s, i), cls + "|" + code);
            var by = DepBy.GetOrAddTreeAttribute(Key(s, i));
            string bk = cls + "|" + code;
            by.SetInt(bk, by.GetInt(bk) + gave.StackSize);
            // The trees were changed in place through child attributes, so the paths are marked
            // dirty explicitly to sync them.
            WatchedAttributes.MarkPathDirty(KDep);
            WatchedAttributes.MarkPathDirty(KDepCode);
            WatchedAttributes.MarkPathDirty(KDepBy);
            World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), Pos.X, Pos.Y + 0.5, Pos.Z, null, 0.8f, 16, 0.8f);
            if (MaterialsDone(s))
            {
                var done = P.Stages[s];
                SiegeHp.Msg(sp, "onagersite-matsdone", Lang.GetL(sp?.LanguageCode ?? "ru", done.Name ?? ""), Lang.GetL(sp?.LanguageCode ?? "ru", "lhinsignia:onagersite-tool-" + (done.Tool ?? "hammer").ToLowerInvariant()), done.Strikes);
            }
            return true;
        }
        return false;
    }

    void StrikeFx(EnumTool tool)
    {
        // Saw and axe get wood sounds and every other tool the anvil sound. Hammer is quieter, and
        // up to 0.15 of random volume is added.
        string snd = tool == EnumTool.Saw ? "game:sounds/effect/woodgrind" :
            tool == EnumTool.Axe ? "game:sounds/effect/woodchop" :
            "game:sounds/block/anvil1";
        float vol = tool == EnumTool.Hammer ? 0.7f : 1f;
        World.PlaySoundAt(new AssetLocation(snd), Pos.X, Pos.Y + 1, Pos.Z, null, vol + (float)World.Rand.NextDouble() * 0.15f, 24, 0.8f);
    }

    /// <summary>
    /// Strikes is reset before Stage moves on. HP grows by HpPerStage, capped by the new MaxHp:
    /// with BaseHp 100, HpPerStage 50 and HP 120 at stage 1, stage 2 gives MaxHp 200 and HP 170.
    /// </summary>
    void CompleteStage(IServerPlayer sp)
    {
        int was = Stage;
        Strikes = 0;
        Stage = was + 1;
        SiegeHp.Set(this, Math.Min(MaxHp, SiegeHp.Get(this, MaxHp) + D.HpPerStage));
        World.PlaySoundAt(new AssetLocation("game:sounds/block/woodcreak_4"), Pos.X, Pos.Y + 1, Pos.Z, null, 0.9f, 32, 1);
        World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), Pos.X, Pos.Y + 1, Pos.Z, null, 0.8f, 32, 1);
        if (Stage >= P.Stages.Length)
        {
            Finish(sp);
            return;
        }
        // was + 1 is both the count of finished stages and the index of the next stage.
        SiegeHp.Msg(sp, "onagersite-stagedone", was + 1, P.Stages.Length, Lang.GetL(sp?.LanguageCode ?? "ru", P.Stages[was + 1].Name ?? ""));
    }

    void Finish(IServerPlayer sp)
    {
        // If the type is missing, the site stays alive at Stage ≥ Stages.Length, and later uses
        // call this again.
        var type = World.GetEntityType(new AssetLocation(P.Result));
        if (type == null)
        {
            Api.Logger.Error("[braveria] закладка: нет сущности {0}", P.Result);
            return;
        }
        var siege = World.ClassRegistry.CreateEntity(type);
        if (siege == null)
        {
            return;
        }
        siege.Pos.SetFrom(Pos);
        siege.Pos.Yaw = Pos.Yaw;
        // The yaw is also written to "lhoYaw" on the new entity.
        siege.WatchedAttributes.SetFloat("lhoYaw", Pos.Yaw);
        World.SpawnEntity(siege);
        World.PlaySoundAt(new AssetLocation("game:sounds/effect/ropestretch"), Pos.X, Pos.Y + 1, Pos.Z, null, true, 32);
        SiegeHp.Msg(sp, P.FinishedMsg ?? "onagersite-finished");
        Die(EnumDespawnReason.Removed);
    }

    /// <summary>
    /// Heal damage is ignored. Other types are scaled by TypeMul, and a zero or negative result
    /// deals nothing and returns false.
    /// </summary>
    public override bool ReceiveDamage(DamageSource src, float damage)
    {
        if (Api.Side != EnumAppSide.Server || !Alive || src == null || src.Type == EnumDamageType.Heal)
        {
            return false;
        }
        float dmg = damage * SiegeHp.TypeMul(D, src.Type);
        if (dmg <= 0)
        {
            return false;
        }
        if (SiegeHp.Damage(this, MaxHp, dmg))
        {
            Break(src);
        }
        return true;
    }

    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);
        if (Api.Side != EnumAppSide.Server || !Alive || !IsOnFire)
        {
            return;
        }
        // Fire damage is applied per tick as FireDps × dt × FireMul. With FireDps 2, FireMul 1.5
        // and dt 0.05, that is 0.15 per tick, or 3 per second.
        if (SiegeHp.Damage(this, MaxHp, D.FireDps * dt * D.FireMul))
        {
            Break(new DamageSource { Type = EnumDamageType.Fire, Source = EnumDamageSource.Internal });
        }
    }

    /// <summary>
    /// Builds a comma-separated list such as "name ×3" for each short slot, using the code when a
    /// material has no Name and "ru" when the player's language is unknown.
    /// </summary>
    string MissingText(int s, string lang)
    {
        lang ??= "ru";
        var sb = new StringBuilder();
        var mats = P.Stages[s].Materials ?? new OnagerSiteMaterial[0];
        for (int i = 0; i < mats.Length; i++)
        {
            int miss = mats[i].Qty - Have(s, i);
            if (miss > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(Lang.GetL(lang, mats[i].Name ?? mats[i].Code)).Append(" ×").Append(miss);
            }
        }
        return sb.ToString();
    }

    WorldInteraction[] helpCache;
    /// <summary>
    /// Holds the HelpKey value the cache was built for, not a stage number; -1 never matches a
    /// built key in practice and forces a rebuild.
    /// </summary>
    int helpStage = -1;

    // подсказка зависит от того, что уже лежит
    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player)
    {
        int stage = Stage;
        // Past the final stage there is nothing to bring or strike, so no hints are shown.
        if (stage >= P.Stages.Length)
        {
            return Array.Empty<WorldInteraction>();
        }
        // The cache is reused only while the stage and every deposited count are unchanged.
        int key = HelpKey(stage);
        if (helpCache != null && helpStage == key)
        {
            return helpCache;
        }
        helpStage = key;
        var whs = new List<WorldInteraction>();
        var st = P.Stages[stage];
        if (!MaterialsDone(stage))
        {
            var mats = st.Materials ?? new OnagerSiteMaterial[0];
            for (int i = 0; i < mats.Length; i++)
            {
                int miss = mats[i].Qty - Have(stage, i);
                if (miss > 0)
                {
                    whs.Add(new WorldInteraction
                    {
                        ActionLangCode = Lang.Get("lhinsignia:onagersite-help-bring", Lang.Get(mats[i].Name ?? mats[i].Code), miss),
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = SiegeHp.Samples(world, mats[i].Code, miss, 8)
                    });
                }
            }
        }
        else
        {
            whs.Add(new WorldInteraction
            {
                ActionLangCode = Lang.Get("lhinsignia:onagersite-help-work-" + (st.Tool ?? "hammer").ToLowerInvariant()),
                MouseButton = EnumMouseButton.Right,
                Itemstacks = SiegeHp.Samples(world, st.ToolItem ?? "game:hammer-*", 1, 8)
            });
        }
        if (player != null && player.WorldData.CurrentGameMode == EnumGameMode.Creative)
        {
            whs.Add(new WorldInteraction
            {
                ActionLangCode = "lhinsignia:onager-help-pickup",
                MouseButton = EnumMouseButton.Left,
                HotKeyCode = "shift"
            });
        }
        helpCache = whs.ToArray();
        return helpCache;
    }

    /// <summary>
    /// Mixes the stage and each slot's count into one int. Stage 0 with counts [2, 5] gives 0 → 2 →
    /// 67. Large values wrap around silently in the default unchecked arithmetic.
    /// </summary>
    int HelpKey(int s)
    {
        int k = s * 1000003;
        var mats = P.Stages[s].Materials ?? new OnagerSiteMaterial[0];
        for (int i = 0; i < mats.Length; i++)
        {
            k = k * 31 + Have(s, i);
        }
        return k;
    }

    public override string GetInfoText()
    {
        var sb = new StringBuilder(base.GetInfoText());
        int s = Stage;
        if (s < P.Stages.Length)
        {
            var st = P.Stages[s];
            sb.AppendLine().Append(Lang.Get("lhinsignia:onagersite-stage", s + 1, P.Stages.Length, Lang.Get(st.Name ?? "")));
            var mats = st.Materials ?? new OnagerSiteMaterial[0];
            for (int i = 0; i < mats.Length; i++)
            {
                // The shown count is capped at Qty, and a tick marks slots that are full.
                int have = Math.Min(Have(s, i), mats[i].Qty);
                sb.AppendLine().Append(have >= mats[i].Qty ? "  ✓ " : "  · ").Append(Lang.Get(mats[i].Name ?? mats[i].Code)).Append(": ").Append(have).Append('/').Append(mats[i].Qty);
            }
            sb.AppendLine().Append("  ").Append(Lang.Get("lhinsignia:onagersite-work-" + (st.Tool ?? "hammer").ToLowerInvariant(), Strikes, st.Strikes));
        }
        // The HP line is always appended, even after the final stage.
        sb.AppendLine().Append(SiegeHp.InfoLine(this, MaxHp));
        return sb.ToString();
    }
}
