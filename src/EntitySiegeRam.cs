/*
 * Implements a pushable battering ram entity and a server mod system that remembers how worn each
 * door or gate is. A right-click calls TrySwing, which schedules a strike time and bumps a synced
 * counter. Clients watch that counter to play the swing animation, and the server's OnGameTick
 * calls Strike once the world clock passes the scheduled time. Strike uses Target to find the
 * first solid block ahead, then passes it to FortSystem, to SiegeRamSystem.HitGate or to a plain
 * message. Fire, melee and generic damage all lower HP through SiegeHp, and reaching zero calls
 * Break.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BraveRia
{
    // Боевой таран: катится на каретке (цепью), бьёт ближайший блок прямо по курсу.
    //
    //   • Прочность: урон, огонь и ЛКМ-оружие снимают HP; при нуле таран разрушается
    //     и оставляет обломки (D.Salvage).
    //
    //   • Таранный удар — по ближайшему твёрдому блоку по курсу в полосе ReachMin..ReachMax.
    //     Если перед тараном нет блока — удар «в пустоту», только звук.

    public class EntitySiegeRam : Entity, IRenderer
    {
        /// <summary>
        /// Initialize replaces these three with values read from the entity type's attributes, so
        /// the initializers only matter if attributes are absent.
        /// </summary>
        public RamProps          R = new RamProps();
        public SiegeHpProps      D = new SiegeHpProps();
        CartProps C = new CartProps();

        /// <summary>
        /// swingAtMs is -1 when no strike is pending, otherwise the world time in ms at which
        /// Strike fires. lastSwingMs starts far in the past so the first swing passes the cooldown
        /// check.
        /// </summary>
        long swingAtMs = -1, lastSwingMs = -999999;
        public float MaxHp => D.MaxHp;
        /// <summary>
        /// KTower holds the towing entity for the cart, and KSwing is a counter that rises by one
        /// per swing so clients can detect new swings.
        /// </summary>
        const string KTower = "lhrTower", KSwing = "lhrSwing";

        ICoreClientAPI capi;
        /// <summary>
        /// Shared by the tick and render handlers so that only the first exception from either gets
        /// logged.
        /// </summary>
        bool warned;

        public double RenderOrder => 0.5;
        public int RenderRange => 99;

        /// <summary>След каретки: точки опоры относительно центра (вперёд, вбок).</summary>
        static readonly (double, double)[] Footprint =
        {
            (0, 0),
            (1.6, 0),  (1.6, 0.95),  (1.6, -0.95),
            (0.95, 1.15), (0.95, -1.15),
            (-0.95, 1.15), (-0.95, -1.15),
            (-1.6, 0.9), (-1.6, -0.9),
            (-2.0, 0)        // корма
        };

        SiegeCart cart;
        /// <summary>
        /// Created on first access, so it captures C and R.YawOffsetDeg as they are at that moment;
        /// Initialize loads both before anything reads Cart.
        /// </summary>
        SiegeCart Cart => cart ??= new SiegeCart(this, KTower, C, R.YawOffsetDeg, Footprint)
        {
            Err    = (sp, key) => EntityOnager.Err(sp, key),
            SoundP = (loc, pitch, range, vol) => World.PlaySoundAt(new AssetLocation(loc), Pos.X, Pos.Y + 1, Pos.Z, null, pitch, range, vol),
        };

        public bool Towed => Cart.Towed;

        /// <summary>
        /// Loads config, clears any stale tow link and initial HP on the server, and registers the
        /// client renderer.
        /// </summary>
        public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            base.Initialize(properties, api, InChunkIndex3d);
            R = properties.Attributes?.AsObject<RamProps>() ?? new RamProps();
            D = properties.Attributes?["durability"].AsObject<SiegeHpProps>() ?? new SiegeHpProps();
            C = properties.Attributes?["cart"].AsObject<CartProps>() ?? new CartProps();
            // На сервере сбрасываем сохранённую сцепку с тягачом и выставляем полную прочность, если её ещё нет.
            if (api.Side == EnumAppSide.Server)
            {
                // A saved tow link is dropped on load, so a ram always starts untowed after a
                // reload.
                WatchedAttributes.RemoveAttribute(KTower);
                // HP is only set when the attribute is missing, so a damaged ram keeps its HP
                // across saves.
                if (!WatchedAttributes.HasAttribute(SiegeHp.KHp)) SiegeHp.Set(this, MaxHp);
            }
            capi = api as ICoreClientAPI;
            if (capi != null)
            {
                // Starting from the current counter keeps a client that loads the ram from
                // replaying a swing that already happened.
                swingSeen = WatchedAttributes.GetInt(KSwing, 0);
                capi.Event.RegisterRenderer(this, EnumRenderStage.Before, "braveriaram");
            }
        }

        // ------------------------------------------------------------ тик

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (Api.Side != EnumAppSide.Server || !Alive) return;
            try
            {
                // Fire damage scales with dt, so it is per second: for example FireDps 2 with
                // FireMul 1.5 removes 3 HP per second.
                if (IsOnFire && SiegeHp.Damage(this, MaxHp, D.FireDps * D.FireMul * dt))
                {
                    Break();
                    return;
                }
                // Towing movement only runs while a tower is attached.
                if (Towed) Cart.Tick(dt);
                // Момент удара — по времени мира.
                if (swingAtMs >= 0 && World.ElapsedMilliseconds >= swingAtMs)
                {
                    // The sentinel is reset before Strike so that an exception inside Strike
                    // cannot make it fire again every tick.
                    swingAtMs = -1;
                    Strike();
                }
            }
            catch (Exception e) { if (!warned) { warned = true; Api.Logger.Warning("[braveria] таран, тик: {0}", e); } }
        }

        // ------------------------------------------------------------ взаимодействие

        /// <summary>Модель высокая: радиус отсечения при отрисовке увеличен.</summary>
        public override bool IsInteractable => true;
        /// <summary>
        /// The model is tall, so the culling radius is enlarged to keep it from vanishing at screen
        /// edges.
        /// </summary>
        public override double FrustumSphereRadius => base.FrustumSphereRadius * 2.5;

        /// <summary>
        /// The creative pickup hint is only shown to players in creative mode, matching the check
        /// in OnInteract.
        /// </summary>
        public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player)
        {
            var list = new List<WorldInteraction>
            {
                new WorldInteraction { ActionLangCode = "lhinsignia:siegeram-help-swing", MouseButton = EnumMouseButton.Right },
                new WorldInteraction { ActionLangCode = Towed ? "lhinsignia:siege-help-untow" : "lhinsignia:siege-help-tow",
                                       MouseButton = EnumMouseButton.Right, HotKeyCode = "ctrl" },
            };
            if (player != null && player.WorldData.CurrentGameMode == EnumGameMode.Creative)
                list.Add(new WorldInteraction { ActionLangCode = "lhinsignia:onager-help-pickup", MouseButton = EnumMouseButton.Left, HotKeyCode = "shift" });
            return list.ToArray();
        }

        public override string GetInfoText()
        {
            var sb = new StringBuilder(base.GetInfoText());
            sb.AppendLine().Append(SiegeHp.InfoLine(this, MaxHp));
            if (Towed) sb.AppendLine().Append(Lang.Get("lhinsignia:siege-info-towed"));
            return sb.ToString();
        }

        /// <summary>
        /// Server-only dispatch. Left click means creative pickup with Shift or weapon damage; Ctrl
        /// plus right click toggles towing; a plain right click tries a repair first and otherwise
        /// swings.
        /// </summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
            if (Api.Side != EnumAppSide.Server || !Alive) return;
            try
            {
                var sp = (byEntity as EntityPlayer)?.Player as IServerPlayer;
                if (mode == EnumInteractMode.Attack)
                {
                    // ЛКМ: разбор только в творческом (как у пушек).
                    if (byEntity.Controls.ShiftKey && sp != null && sp.WorldData.CurrentGameMode == EnumGameMode.Creative)
                    {
                        PickUp(byEntity);
                        return;
                    }
                    // ЛКМ-урон оружием; см. SiegeHp.Melee.
                    float melee = SiegeHp.Melee(D, itemslot);
                    // Weapons that SiegeHp.Melee rates at zero or below do nothing.
                    if (melee > 0 && SiegeHp.Damage(this, MaxHp, melee)) Break();
                    return;
                }
                // ПКМ: Ctrl — цепь; иначе — ремкомплект или «врезать».
                if (byEntity.Controls.CtrlKey)
                {
                    // Only the entity currently towing can release the ram this way; anyone else
                    // falls through to grabbing.
                    if (Towed && Cart.TowerId == byEntity.EntityId) { Cart.Release(null); return; }
                    // The ram cannot be hitched while a strike is pending, and a towed ram cannot
                    // swing, so towing and striking never overlap.
                    if (swingAtMs >= 0) { EntityOnager.Err(sp, "siegeram-busy"); return; }
                    Cart.Grab(byEntity, sp);
                    return;
                }
                // A successful repair consumes the right click, so holding a repair kit never
                // triggers a swing.
                if (SiegeHp.TryRepair(this, D, MaxHp, itemslot, sp)) return;
                if (Towed) { EntityOnager.Err(sp, "siege-tow-busy"); return; }
                TrySwing(byEntity, sp);
            }
            catch (Exception e) { Api.Logger.Warning("[braveria] таран, ПКМ: {0}", e); }
        }

        // ------------------------------------------------------------ таран
        Vec3d Fwd()
        {
            // The vertical component is discarded and the rest renormalized, so Target samples
            // positions only in the horizontal plane.
            var f = OnagerBallistics.Forward(Pos.Yaw, R.YawOffsetDeg);
            // Плоская проекция: удар идёт горизонтально по курсу тарана.
            return new Vec3d(f.X, 0, f.Z).Normalize();
        }
        /// <summary>
        /// Silently ignores the request while a strike is pending, during the cooldown, or when the
        /// user is farther than UseRange; the squared distance avoids a square root.
        /// </summary>
        void TrySwing(EntityAgent by, IServerPlayer sp)
        {
            var ms = World.ElapsedMilliseconds;
            if (swingAtMs >= 0 || ms - lastSwingMs < R.CooldownMs) return;
            if (by.Pos.XYZ.SquareDistanceTo(Pos.XYZ) > R.UseRange * R.UseRange) return;
            lastSwingMs = ms;
            // The impact lands ImpactMs after the wind-up, giving the animation time to play
            // before damage is dealt.
            swingAtMs = ms + R.ImpactMs;
            swingBy = by.EntityId;
            // Incrementing the watched counter syncs to clients, and OnRenderFrame restarts the
            // swing animation when it changes.
            WatchedAttributes.SetInt(KSwing, WatchedAttributes.GetInt(KSwing) + 1);
            World.PlaySoundAt(new AssetLocation("game:sounds/effect/woodswitch"),   // «замах»
                Pos.X, Pos.Y + 1, Pos.Z, null, 0.6f, 16, 0.8f);
        }
        long swingBy;
        int swingSeen;

        // ------------------------------------------------- ближайший блок по курсу

        /// <summary>Ближайший твёрдый блок по курсу таранной оси (на высоте HitHeight).
        /// null — впереди простор: удар «в пустоту». Шаг 0.2 м, дальше ReachMax.</summary>
        public BlockPos Target()
        {
            var d = Fwd();
            var ba = World.BlockAccessor;
            // Samples the course every 0.2 m; the 1e-6 margin keeps ReachMax itself from being
            // skipped by floating-point drift. For example, ReachMin 1 and ReachMax 2 test 1.0,
            // 1.2, …, 2.0.
            for (double r = R.ReachMin; r <= R.ReachMax + 1e-6; r += 0.2)
            {
                var bp = new BlockPos((int)Math.Floor(Pos.X + d.X * r), (int)Math.Floor(Pos.Y + R.HitHeight), (int)Math.Floor(Pos.Z + d.Z * r), Pos.Dimension);
                var b = ba.GetBlock(bp);
                // Id 0 is treated as empty, and blocks without collision boxes are also passed
                // through, so only solid blocks stop the scan.
                if (b == null || b.Id == 0) continue;
                var boxes = b.GetCollisionBoxes(ba, bp);
                if (boxes == null || boxes.Length == 0) continue;   // без коллизии — проходной
                return bp;
            }
            return null;
        }

        /// <summary>
        /// Classification is by substring of the block code path, so any code containing door, gate
        /// or hatch counts.
        /// </summary>
        public static bool IsGate(Block b)
        {
            if (b == null) return false;
            var p = b.Code?.Path;
            return p != null && (p.Contains("door") || p.Contains("gate") || p.Contains("hatch"));
        }

        /// <summary>Металлические двери и ворота — у них своя прочность (DoorHpMetal).</summary>
        static bool IsMetal(Block b)
        {
            var p = b.Code.Path;
            return p.Contains("iron") || p.Contains("metal") || p.Contains("steel") || p.Contains("bronze") || p.Contains("copper");
        }

        /// <summary>Удар: часть форта получает урон через FortSystem.Impact, дверь/ворота теряют
        /// прочность и при нуле ломаются, иначе — сообщение игроку.</summary>
        public void Strike()
        {
            // swingBy was recorded at swing time; the player may have left, in which case by and
            // sp are null and messages go nowhere.
            var by = World.GetEntityById(swingBy);
            var sp = (by as EntityPlayer)?.Player as IServerPlayer;
            var hit = Target();
            // Effects are centred on the hit block, or at ReachMax ahead and at HitHeight when
            // nothing was hit.
            var fx = hit?.ToVec3d().Add(0.5, 0.5, 0.5) ?? Pos.XYZ.Add(Fwd().Mul(R.ReachMax)).Add(0, R.HitHeight, 0);
            if (hit == null)   // «в пустоту»
            {
                World.PlaySoundAt(new AssetLocation("game:sounds/effect/woodswitch"), fx.X, fx.Y, fx.Z, null, 0.5f, 16, 0.6f);
                return;
            }
            var b = World.BlockAccessor.GetBlock(hit);
            var fort = World.Api.ModLoader.GetModSystem<FortSystem>(true);

            World.PlaySoundAt(new AssetLocation("game:sounds/effect/crusher-impact" + (1 + World.Rand.Next(3))),   // бум: случайный из трёх
                fx.X, fx.Y, fx.Z, null, 0.7f, 48, 1f);
            // Fortification parts take priority: a fort block routes to FortSystem.Impact even if
            // its code looks like a gate.
            if (fort?.Get(World, hit) != null)
            {
                fort.Impact(World, fx, R.FortDamage, 0.4f, by);
            }
            else if (IsGate(b))
            {
                var ram = World.Api.ModLoader.GetModSystem<SiegeRamSystem>(true);
                // Metal and wooden doors have separate maximum HP, and the same max is used to
                // compute the percentage shown below.
                float max = IsMetal(b) ? R.DoorHpMetal : R.DoorHpWood;
                float hp = ram.HitGate(hit, R.DoorDamage, max);
                World.SpawnCubeParticles(hit, fx, 0.8f, 16, 0.9f, null, null);
                World.PlaySoundAt(new AssetLocation(IsMetal(b) ? "game:sounds/block/heavymetal-hit" : "game:sounds/block/door"), fx.X, fx.Y, fx.Z, null, 0.6f, 32, 1f);
                if (hp <= 0)
                {
                    // The worn-down record is removed before breaking, so a new door placed at
                    // that spot starts at full strength.
                    ram.Forget(hit);
                    World.BlockAccessor.BreakBlock(hit, null, 1f);
                    World.Logger.Audit("[braveria] таран ({0}) выбил {1} у {2}", by?.GetName() ?? "?", b.Code, hit);
                }
                else EntityOnager.Err(sp, "siegeram-gate-hp", (int)Math.Ceiling(hp / max * 100));
            }
            else
            {
                World.SpawnCubeParticles(hit, fx, 0.5f, 6, 0.6f, null, null);
                EntityOnager.Err(sp, "siegeram-nothing");
            }
        }

        // ------------------------------------------------- повреждения/разбор

        public override bool ReceiveDamage(DamageSource src, float damage)
        {
            // Returns false, meaning no damage taken, on the client, for a dead ram, for a null
            // source and for heal damage.
            if (Api.Side != EnumAppSide.Server || !Alive || src == null || src.Type == EnumDamageType.Heal) return false;
            // Damage is scaled per damage type, and a multiplier of zero makes the ram immune to
            // that type.
            float dmg = damage * SiegeHp.TypeMul(D, src.Type);
            if (dmg <= 0) return false;
            if (SiegeHp.Damage(this, MaxHp, dmg)) Break();
            return true;
        }

        void Break()
        {
            // The Alive guard keeps repeated calls from dropping salvage twice.
            if (!Alive) return;
            // The tow link is released first so the tower is not left attached to a dead entity.
            Cart.Release(null);
            if (D.Salvage != null)
                foreach (var s in D.Salvage)
                    SiegeHp.Drop(World, Pos.XYZ, s.Code, s.Type, s.Qty);
            SiegeHp.BreakFx(this);
            Die();
        }

        void PickUp(EntityAgent by)
        {
            Cart.Release(null);
            var item = World.GetItem(new AssetLocation("lhinsignia", "siegeram"));
            if (item != null)
            {
                var st = new ItemStack(item, 1);
                // If the player's inventory is full, the item is dropped at the ram's position
                // instead.
                if (!by.TryGiveItemStack(st)) World.SpawnItemEntity(st, Pos.XYZ);
            }
            Die(EnumDespawnReason.PickedUp);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            // Releasing on the server covers every despawn path, including unloads; unregistering
            // mirrors the client registration in Initialize.
            if (Api?.Side == EnumAppSide.Server) Cart.Release(null);
            capi?.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        }

        // ------------------------------------------------------------ render

        public void Dispose() { }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Animation runs only on the client, for a live ram, while the game is not paused.
            if (capi == null || capi.IsGamePaused || !Alive) return;
            IAnimationManager am;
            int swing;
            AnimationMetaData meta = null;
            try
            {
                am = AnimManager;
                if (am?.Animator == null) return;
                swing = WatchedAttributes.GetInt(KSwing, 0);
                if (swing != swingSeen)
                {
                    swingSeen = swing;
                    am.StopAnimation("swing");
                    am.StartAnimation("swing");
                }
                // Качение каретки: кадр задаёт каретка.
                if (!am.IsAnimationActive("roll") && (Properties.Client?.AnimationsByMetaCode?.TryGetValue("roll", out meta) ?? false)) am.StartAnimation(meta);
                var rs = am.GetAnimationState("roll");
                if (rs != null) { rs.CurrentFrame = Cart.RollFrame(); rs.BlendedWeight = 1f; rs.EasingFactor = 1f; }
            }
            catch (Exception e) { if (!warned) { warned = true; capi.Logger.Warning("[braveria] таран, кадр: {0}", e); } }
        }
    }

    // ------------------------------------------------- прочность дверей и ворот

    public class SiegeRamSystem : ModSystem
    {
        ICoreServerAPI sapi;

        public override void Start(ICoreAPI api)
        {
            // Registered in Start so that both server and client know the entity class.
            api.RegisterEntity("LHInsignia.SiegeRam", typeof(EntitySiegeRam));
            api.RegisterBlockClass("BraveRia.SiegeLadder", typeof(BlockSiegeLadder));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Clears per-player cart state for the joining player's entity.
            api.Event.PlayerJoin += p => SiegeCart.ClearStat(p?.Entity);
        }

        // Оставшаяся прочность ворот по позициям и время последнего удара.
        readonly Dictionary<BlockPos, (float hp, long at)> gates = new Dictionary<BlockPos, (float, long)>();

        /// <summary>Снимает dmg с прочности ворот в pos (начальная — max) и возвращает остаток.
        /// Запись старше ForgetMs забывается.</summary>
        public float HitGate(BlockPos pos, float dmg, float max)
        {
            const long ForgetMs = 120000;
            long now = sapi?.World.ElapsedMilliseconds ?? 0;
            // A copy is stored as the key so that later changes to the caller's BlockPos cannot
            // alter the dictionary entry.
            var k = pos.Copy();
            float hp = max;
            if (gates.TryGetValue(k, out var st) && now - st.at < ForgetMs) hp = st.hp;
            hp -= dmg;
            gates[k] = (hp, now);
            // Протухшие записи вычищаются, только когда их набралось много.
            if (gates.Count > 256)
            {
                var stale = new List<BlockPos>();
                foreach (var kv in gates) if (now - kv.Value.at >= ForgetMs) stale.Add(kv.Key);
                foreach (var s in stale) gates.Remove(s);
            }
            return hp;
        }

        /// <summary>
        /// Called after a gate breaks; removing an absent position does nothing.
        /// </summary>
        public void Forget(BlockPos pos) => gates.Remove(pos);
    }
}
