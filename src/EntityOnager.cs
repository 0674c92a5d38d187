/*
 * Runs a placeable throwing engine as an entity whose state lives in synced watched attributes, so
 * the server is the only writer and clients only read. On the server, clicks and aim messages move
 * it through Rest, Winding, Cocked, Loaded and Firing. The tick turns it toward the aimed yaw and
 * advances winding, and a throw is a chain of timed callbacks that spawns the shot and then wears
 * the skein. On the client, the entity registers itself as a renderer each frame: it smooths the
 * yaw and drives the wind, launch, tension and roll animations, plus short poses on the players
 * who wind and load it. Initialize must run first, because it replaces P, D and W from the entity
 * attributes before any of them are read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace BraveRia;

/// <summary>Placeable onager. Its phase is synced as a tree attribute: Rest -> Winding -> Cocked -> Loaded -> Firing.
/// While not firing, the server turns the engine toward the aimed yaw.</summary>
public class EntityOnager : Entity, IRenderer, IDisposable
{
    /// <summary>
    /// World time in milliseconds when the crew or loader was last seen near the engine. It stays
    /// -1 until the first CrewTick after loading, and while it is -1 the crew-away release in
    /// CanOperate cannot apply.
    /// </summary>
    long crewSeenMs = -1;

    /// <summary>
    /// Launch, aiming, turning and towing settings, read from the entity type's attributes in
    /// Initialize.
    /// </summary>
    public OnagerProps P = new();
    /// <summary>Hit points, damage multipliers and salvage.</summary>
    public SiegeHpProps D = new();
    /// <summary>
    /// Skein wear settings: loss per shot, the snap threshold and chance, snap damage, reskein
    /// recipes, and the range and spread multipliers at zero skein.
    /// </summary>
    public OnagerWearProps W = new();

    /// <summary>
    /// The values stored under KState. Firing is left again by the callback that TryFire schedules
    /// after LaunchMs.
    /// </summary>
    public const int Rest = 0, Winding = 1, Cocked = 2, Loaded = 3, Firing = 4;

    /// <summary>
    /// Watched-attribute keys. KTargetYaw is the aimed yaw the server turns toward, and KYaw is the
    /// current server yaw that clients ease toward.
    /// </summary>
    const string KState = "lhoState", KWind = "lhoWind", KSpeed = "lhoSpeed", KTargetYaw = "lhoTYaw", KYaw = "lhoYaw";
    const string KWinder = "lhoWinder", KAmmo = "lhoAmmo", KKind = "lhoKind", KLoader = "lhoLoader", KLoadSeq = "lhoLoadSeq", KSkein = "lhoSkein";
    const string KCrew = "lhoCrew", KLoaderUid = "lhoLoaderUid";
    /// <summary>
    /// KTower holds the entity id of whoever tows the engine; a value of 0 means it is not towed.
    /// </summary>
    public const string KWheels = "lhoWheels", KTower = "lhoTower";
    /// <summary>
    /// The number of animation frames that the 0..1 wind and tension values are stretched over.
    /// </summary>
    const int WindFrames = 90, TensionFrames = 30;
    const long CrewReleaseMs = 300000; // 5 min with no crew nearby: anyone may use the engine
    /// <summary>
    /// Adds up tick time so that CrewTick does its work only about once a second.
    /// </summary>
    float crewCheckAcc;

    public int Phase
    {
        // A missing attribute reads as 0, so a newly spawned engine starts in Rest.
        get => WatchedAttributes.GetInt(KState);
        set => WatchedAttributes.SetInt(KState, value);
    }
    public float Wind
    {
        get => WatchedAttributes.GetFloat(KWind);
        set => WatchedAttributes.SetFloat(KWind, value);
    }
    public float Speed
    {
        get => WatchedAttributes.GetFloat(KSpeed);
        set => WatchedAttributes.SetFloat(KSpeed, value);
    }

    /// <summary>Skein condition, clamped to 0..1: a worn skein lowers range and widens spread.</summary>
    public float Skein
    {
        // A missing attribute reads as 1, so a fresh engine has a full skein.
        get => WatchedAttributes.GetFloat(KSkein, 1f);
        set => WatchedAttributes.SetFloat(KSkein, GameMath.Clamp(value, 0f, 1f));
    }

    public float MaxHp => D.MaxHp;

    /// <summary>Top launch speed for the shot, reduced by skein wear, never below just above the minimum speed.</summary>
    public float MaxSpeedFor(OnagerShotStats s)
    {
        // The range multiplier runs from MinRangeMul at skein 0 to 1 at a full skein. For example,
        // MinRangeMul 0.5 with Skein 0.4 gives 0.5 + 0.5 × 0.4 = 0.7.
        float rangeMul = W.MinRangeMul + (1 - W.MinRangeMul) * Skein;
        // The top speed is scaled by the square root of that multiplier, floored at 0.05, so 0.7
        // gives about 0.837 of full speed. The floor of MinSpeed × 1.001 keeps the cap strictly
        // above MinSpeed, which ServerAim relies on as the upper bound of its clamp.
        return Math.Max(P.MinSpeed * 1.001f, P.MaxSpeedFor(s) * (float)Math.Sqrt(Math.Max(0.05f, rangeMul)));
    }
    /// <summary>
    /// Spread grows from 1 at a full skein to MaxSpreadMul at a broken one. For example,
    /// MaxSpreadMul 3 with Skein 0.5 gives 2.
    /// </summary>
    float SpreadMul => 1 + (W.MaxSpreadMul - 1) * (1 - Skein);

    public override bool IsInteractable => true;
    /// <summary>
    /// Triples the base culling sphere radius used for this entity.
    /// </summary>
    public override double FrustumSphereRadius => base.FrustumSphereRadius * 3;
    /// <summary>
    /// Null on the server; the client-only code paths use it as their side check.
    /// </summary>
    ICoreClientAPI capi;
    public double RenderOrder => 0.5;
    public int RenderRange => 99;
    /// <summary>
    /// Seconds since the last winding click sound.
    /// </summary>
    float clickAcc;
    /// <summary>
    /// Makes sure only the first exception from the tick or the frame loop gets logged; later ones
    /// are swallowed.
    /// </summary>
    bool warned;
    /// <summary>
    /// Set in Initialize when a loaded shot is found in Rest or Winding, and consumed on the first
    /// server tick.
    /// </summary>
    bool pendingAmmoDrop;
    /// <summary>
    /// Client-side eased copies of the wind and the yaw, which move toward the synced values a
    /// little each frame.
    /// </summary>
    float shownWind, shownYaw;
    bool noAnimWarned;
    /// <summary>
    /// Client time when the launch animation was started; used to stop it once the engine has been
    /// resting for 3 seconds.
    /// </summary>
    long launchStartMs;
    /// <summary>
    /// Starts at -1, so an engine first seen mid-throw still starts its launch animation.
    /// </summary>
    int prevState = -1;
    /// <summary>
    /// Client-side record of the last wind value and the time it changed, used to tell active
    /// cranking from a paused winder.
    /// </summary>
    float lastWindSeen = -1f;
    /// <summary>
    /// Starts at -1, so the first frame only records the current load count and does not replay an
    /// old load pose.
    /// </summary>
    int loadSeqSeen = -1;
    /// <summary>The worker the winding pose was started on, so it can be stopped when the winder changes.</summary>
    EntityAgent posedWinder;
    /// <summary>
    /// Client time when the wind value last changed; the winding pose runs only within 600 ms of
    /// it.
    /// </summary>
    long windMovedMs;

    // ---------- lifecycle ----------

    public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        base.Initialize(properties, api, InChunkIndex3d);
        // The whole attribute object is read as OnagerProps, with the durability and wear
        // sub-objects read separately. Defaults are used when the entity type has no attributes.
        P = properties.Attributes?.AsObject<OnagerProps>() ?? new OnagerProps();
        D = properties.Attributes?["durability"].AsObject<SiegeHpProps>() ?? new SiegeHpProps();
        W = properties.Attributes?["wear"].AsObject<OnagerWearProps>() ?? new OnagerWearProps();

        // Only the server writes watched attributes; clients receive them through sync.
        if (api.Side == EnumAppSide.Server)
        {
            // A speed of zero or less means it was never set, so it defaults to the speed for the
            // middle of the flat range. For example, MinRange 40 and MaxRange 120 give the speed
            // for 80.
            if (Speed <= 0) Speed = P.SpeedForFlat((P.MinRange + P.MaxRange) / 2f);
            // Seeds the synced yaw from the placement yaw, once per entity.
            if (!WatchedAttributes.HasAttribute(KYaw)) WatchedAttributes.SetFloat(KYaw, Pos.Yaw);

            // Recover coherently after load.
            if (Phase == Firing)
            {
                // A save taken mid-throw leaves the engine in Firing with no callback to end it.
                // If the shot is still held it returns to Loaded and fully wound; otherwise it
                // returns to Rest.
                if (WatchedAttributes.GetItemstack(KAmmo) != null) { Phase = Loaded; Wind = 1; }
                else { Phase = Rest; Wind = 0; }
            }
            // These two lines repair a mismatch between phase and ammo in either direction.
            // Clearing KKind also removes the sling element from the shape.
            if (Phase == Loaded && WatchedAttributes.GetItemstack(KAmmo) == null) { Phase = Cocked; WatchedAttributes.SetString(KKind, ""); }
            if (Phase == Cocked && WatchedAttributes.GetItemstack(KAmmo) != null) Phase = Loaded;
            // A shot held in Rest or Winding cannot be fired, so it is dropped on the first server
            // tick through pendingAmmoDrop.
            if ((Phase == Rest || Phase == Winding) && WatchedAttributes.GetItemstack(KAmmo) != null) pendingAmmoDrop = true;
            if (!WatchedAttributes.HasAttribute(SiegeHp.KHp)) SiegeHp.Set(this, MaxHp); // a fresh engine starts at full hit points
        }

        WatchedAttributes.RegisterModifiedListener(KKind, MarkShapeModified); // re-tesselate when the loaded shot or the wheels change
        WatchedAttributes.RegisterModifiedListener(KWheels, MarkShapeModified);
        if (api.Side == EnumAppSide.Server) WatchedAttributes.RemoveAttribute(KTower); // a tow does not survive a reload
        capi = api as ICoreClientAPI;
        if (capi != null)
        {
            // Starts the eased yaw at the synced value so the model does not swing around on its
            // first frame.
            shownYaw = WatchedAttributes.GetFloat(KYaw, Pos.Yaw);
            // OnRenderFrame then runs every frame; OnEntityDespawn unregisters it again.
            capi.Event.RegisterRenderer(this, EnumRenderStage.Before, "lhonager");
        }
    }

    /// <summary>Only the sling element matching the loaded shot stays in the shape; wheels or skids follow the fitted state.</summary>
    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging)
    {
        string kind = WatchedAttributes.GetString(KKind) ?? "";
        // Clones the shape before removing elements, so the shape object passed in is left
        // unchanged.
        entityShape = entityShape.Clone();
        // Only one sling element survives. For example, kind "boulder" keeps SlingBoulder, and an
        // empty kind removes all three.
        if (kind != "stone") entityShape.RemoveElementByName("SlingStone", StringComparison.Ordinal);
        if (kind != "boulder") entityShape.RemoveElementByName("SlingBoulder", StringComparison.Ordinal);
        if (kind != "shrapnel") entityShape.RemoveElementByName("SlingShrapnel", StringComparison.Ordinal);
        ApplyWheels(entityShape, Wheeled);
        base.OnTesselation(ref entityShape, shapePathForLogging);
    }

    public OnagerShotStats LoadedShot()
    {
        var st = WatchedAttributes.GetItemstack(KAmmo);
        if (st == null) return null;
        // A stack read back from attributes may not have its collectible resolved yet, so it is
        // resolved here before its stats are read.
        if (st.Collectible == null) st.ResolveBlockOrItem(World);
        return OnagerShotStats.Of(st);
    }

    /// <summary>Release point of the arm in world space, offset forward along the facing and up.</summary>
    public Vec3d LaunchPoint(float yaw)
    {
        // Only the horizontal parts of the forward vector are used. For example, with fwd (0, 0,
        // 1) and LaunchForward 2, the point is Z + 2 and Y + LaunchUp.
        var fwd = OnagerBallistics.Forward(yaw, P.YawOffsetDeg);
        return new Vec3d(Pos.X + fwd.X * P.LaunchForward, Pos.Y + P.LaunchUp, Pos.Z + fwd.Z * P.LaunchForward);
    }

    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);
        if (Api.Side != EnumAppSide.Server || !Alive) return;
        // Errors are logged once per entity and do not stop later ticks.
        try { ServerTick(dt); }
        catch (Exception ex) { if (!warned) { warned = true; Api.Logger.Warning("[braveria] онагр, тик: {0}", ex); } }
    }

    // ---------- server logic ----------

    void DropAmmo()
    {
        var st = WatchedAttributes.GetItemstack(KAmmo);
        // The ammo and kind attributes are cleared even when there is nothing to drop, so the
        // engine always ends up empty. The stack spawns one block above the engine.
        WatchedAttributes.RemoveAttribute(KAmmo);
        WatchedAttributes.SetString(KKind, "");
        if (st == null) return;
        st.ResolveBlockOrItem(World);
        if (st.Collectible != null) World.SpawnItemEntity(st, Pos.XYZ.Add(0, 1, 0));
    }

    /// <summary>Anyone may use a resting engine. Otherwise: the crew, the loader, anyone once the crew has been away long enough,
    /// or whoever has access to the land claim it stands on.</summary>
    public bool CanOperate(IServerPlayer sp)
    {
        // A caller with no player or no UID is always refused.
        if (sp == null || sp.PlayerUID == null) return false;
        if (Phase == Rest) return true;
        var crew = WatchedAttributes.GetString(KCrew);
        // No recorded crew, or the caller is that crew.
        if (string.IsNullOrEmpty(crew) || crew == sp.PlayerUID) return true;
        // whoever loaded the engine may still fire it
        if (WatchedAttributes.GetString(KLoaderUid) == sp.PlayerUID) return true;
        // an engine left alone too long is free for anyone
        if (crewSeenMs >= 0 && World.ElapsedMilliseconds - crewSeenMs > CrewReleaseMs) return true;
        // The claim check comes last, so claim holders can always take over an engine that someone
        // else is using.
        return HasClaimAccess(sp);
    }

    /// <summary>Use access to the land claim covering the engine, if there is one.</summary>
    bool HasClaimAccess(IServerPlayer sp)
    {
        try
        {
            // Any error while querying claims counts as no access.
            var bp = Pos.AsBlockPos;
            var claims = World.Claims?.Get(bp);
            // Unclaimed ground gives no override, so strangers wait for the crew-away release
            // instead.
            if (claims == null || claims.Length == 0) return false;
            return World.Claims.TestAccess(sp, bp, EnumBlockAccessFlags.Use) == EnumWorldAccessResponse.Granted;
        }
        catch { return false; }
    }

    /// <summary>Marks the player as the current crew and refreshes the crew timer.</summary>
    void SetCrew(IServerPlayer sp)
    {
        if (sp == null || sp.PlayerUID == null) return;
        // The crew string is written only when it differs; the timer is refreshed in every case.
        if (WatchedAttributes.GetString(KCrew) != sp.PlayerUID) WatchedAttributes.SetString(KCrew, sp.PlayerUID);
        crewSeenMs = World.ElapsedMilliseconds;
    }

    /// <summary>Once a second, refreshes the crew timer while the crew or the loader stays alive and near.</summary>
    void CrewTick(float dt)
    {
        crewCheckAcc += dt;
        if (crewCheckAcc < 1f) return;
        crewCheckAcc = 0f;
        long now = World.ElapsedMilliseconds;
        if (crewSeenMs < 0) { crewSeenMs = now; return; } // fresh load: restart the window
        // Squared radius of UseRange + 3, compared with squared distances. For example, UseRange 4
        // gives 49, which is 7 blocks.
        double r = (P.UseRange + 3) * (P.UseRange + 3);
        // Either the crew or the loader counts. Players who are offline or have no entity are
        // skipped by the null checks.
        foreach (var uid in new[] { WatchedAttributes.GetString(KCrew), WatchedAttributes.GetString(KLoaderUid) })
        {
            if (string.IsNullOrEmpty(uid)) continue;
            var plr = World.PlayerByUid(uid)?.Entity;
            if (plr != null && plr.Alive && plr.Pos.XYZ.SquareDistanceTo(Pos.XYZ) <= r) { crewSeenMs = now; return; }
        }
    }

    void ServerTick(float dt)
    {
        if (pendingAmmoDrop)
        {
            pendingAmmoDrop = false;
            DropAmmo();
        }
        CrewTick(dt);
        // Fire damage scales with tick time: FireDps × FireMul per second. Breaking ends the tick.
        if (IsOnFire && SiegeHp.Damage(this, MaxHp, D.FireDps * D.FireMul * dt)) { Break(new DamageSource { Type = EnumDamageType.Fire, Source = EnumDamageSource.Internal }); return; }
        // While towed, the cart controls position and yaw, so turning and winding are skipped.
        if (Towed) { TowTick(dt); return; }

        // Turning is held during Firing; TryFire has already captured the yaw it throws along.
        if (WatchedAttributes.HasAttribute(KTargetYaw) && Phase != Firing)
        {
            float target = WatchedAttributes.GetFloat(KTargetYaw);
            // Signed shortest angle from the current yaw to the target, so the engine turns the
            // short way around.
            float d = GameMath.AngleRadDistance(Pos.Yaw, target);
            if (Math.Abs(d) > 0.0005f)
            {
                // The step is limited per tick. For example, 30°/s at dt 0.05 turns at most 1.5°,
                // about 0.026 rad.
                float step = P.TurnDegPerSec * GameMath.DEG2RAD * dt;
                // The result is wrapped into 0..2π and then published under KYaw for clients to
                // ease toward.
                Pos.Yaw = GameMath.Mod(Pos.Yaw + GameMath.Clamp(d, -step, step), GameMath.TWOPI);
                WatchedAttributes.SetFloat(KYaw, Pos.Yaw);
            }
        }

        if (Phase == Winding)
        {
            var winder = World.GetEntityById(WatchedAttributes.GetLong(KWinder)) as EntityAgent;
            // A missing, dead or distant winder pauses the wind at its current value, and the
            // phase stays Winding.
            if (winder == null || !winder.Alive || winder.Pos.XYZ.SquareDistanceTo(Pos.XYZ) > (P.UseRange + 1) * (P.UseRange + 1)) return;

            // Wind rises at 1/WindSeconds per second, with WindSeconds floored at 0.5. For
            // example, WindSeconds 6 adds about 0.0083 per 0.05 s tick and reaches full wind from
            // 0 in 6 seconds.
            float w = Wind + dt / Math.Max(0.5f, P.WindSeconds);
            clickAcc += dt;
            if (w >= 1)
            {
                Wind = 1;
                Phase = Cocked;
                // Cocking clears the winder, so CrewAnims stops the winding pose.
                WatchedAttributes.RemoveAttribute(KWinder);
                Sound("game:sounds/effect/latch", 16);
            }
            else
            {
                Wind = w;
                // A click sound about every 0.45 seconds while winding.
                if (clickAcc > 0.45f) { clickAcc = 0; Sound("game:sounds/effect/woodswitch", 12, 0.5f); }
            }
        }
    }

    /// <summary>
    /// Sound plays one block above the engine's position, and SoundP plays at 1.5 blocks with an
    /// explicit pitch.
    /// </summary>
    void Sound(string loc, float range, float volume = 1)
        => World.PlaySoundAt(new AssetLocation(loc), Pos.X, Pos.Y + 1, Pos.Z, null, true, range, volume);
    /// <summary>Plays a sound at the given pitch.</summary>
    void SoundP(string loc, float pitch, float range, float volume = 1)
        => World.PlaySoundAt(new AssetLocation(loc), Pos.X, Pos.Y + 1.5, Pos.Z, null, pitch, range, volume);

    /// <summary>Sends a localized notice to the player.</summary>
    internal static void Err(IServerPlayer sp, string key, params object[] args) => LHNotice.Send(sp, "lhonager", "lorrivel:" + key, args);

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
    {
        base.OnInteract(byEntity, itemslot, hitPosition, mode);
        if (Api.Side != EnumAppSide.Server || !Alive) return;
        try
        {
            // Null for non-player entities. Later checks such as CanOperate then refuse them.
            var sp = (byEntity as EntityPlayer)?.Player as IServerPlayer;
            if (mode == EnumInteractMode.Attack)
            {
                // sneak-attack in creative picks the engine up; any other hit damages it
                if (byEntity.Controls.ShiftKey && sp != null && sp.WorldData.CurrentGameMode == EnumGameMode.Creative) { PickUp(byEntity); return; }
                // The damage comes from the held item. Zero damage does nothing.
                float dmg = SiegeHp.Melee(D, itemslot);
                if (dmg > 0 && SiegeHp.Damage(this, MaxHp, dmg)) Break(null);
                return;
            }

            // A sneaking right-click returns without acting here.
            if (byEntity.Controls.ShiftKey) return;
            // Ctrl-click toggles towing before any other check; ToggleTow applies its own rules.
            if (byEntity.Controls.CtrlKey) { ToggleTow(byEntity, sp); return; }
            // The order of these item checks decides what a click does: fitting wheels, then the
            // tow block, reskeining, repair, and only then the crew check. The item actions
            // therefore do not need crew status.
            if (Phase != Firing && TryFitWheels(itemslot, sp)) return;
            if (Towed) { Err(sp, "siege-tow-busy"); return; }
            if (Phase != Firing && TryReskein(itemslot, sp)) return;
            if (Phase != Firing && SiegeHp.TryRepair(this, D, MaxHp, itemslot, sp)) return;
            if (Phase != Firing && !CanOperate(sp)) { Err(sp, "onager-not-crew"); return; }
            // Clicks during Firing fall through the switch and do nothing.
            switch (Phase)
            {
                case Rest:
                case Winding:
                    if (Skein <= 0.001f) { Err(sp, "onager-skein-broken"); break; } // snapped skein: nothing to wind
                    if (Phase == Rest) WatchedAttributes.RemoveAttribute(KLoaderUid); // a fresh wind forgets the previous loader
                    SetCrew(sp);
                    // Another player who may operate the engine can take over winding partway,
                    // keeping the wind value.
                    WatchedAttributes.SetLong(KWinder, byEntity.EntityId);
                    // A fresh wind from Rest starts at 0; a click during Winding keeps the current
                    // progress.
                    if (Phase == Rest) { Wind = 0; Phase = Winding; }
                    Sound("game:sounds/effect/ropestretch", 16);
                    break;
                case Cocked:
                {
                    TryLoad(byEntity, itemslot, sp);
                    break;
                }

                case Loaded:
                {
                    TryFire(byEntity, sp);
                    break;
                }
            }
        }
        catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, ПКМ: {0}", ex); }
    }

    /// <summary>Restores skein condition with a matching fiber item; only while the engine is at rest.</summary>
    bool TryReskein(ItemSlot slot, IServerPlayer sp)
    {
        var st = slot?.Itemstack;
        // A full skein or no recipes returns false, so the click falls through to the later
        // actions.
        if (st == null || W.Reskein == null || Skein >= 0.999f) return false;
        OnagerReskein rec = null;
        // The first recipe whose code matches the held stack is used.
        foreach (var c in W.Reskein) if (SiegeHp.Matches(c.Code, st)) { rec = c; break; }
        if (rec == null) return false;
        // A matching fiber is claimed as handled even when not at rest, so it is not passed on to
        // repair.
        if (Phase != Rest) { Err(sp, "onager-skein-rest"); return true; }
        slot.TakeOut(1);
        slot.MarkDirty();
        // The Skein setter clamps the result. For example, 0.7 + 0.5 becomes 1.
        Skein += rec.Gain;
        Sound("game:sounds/effect/ropestretch", 16);
        SoundP("game:sounds/effect/woodswitch", 0.8f, 12f, 0.6f);
        return true;
    }

    /// <summary>Wears the skein on every shot; a weak skein may snap and damage the engine. Each shot also costs recoil hit points.</summary>
    void ApplyWear(OnagerShotStats shot, Entity shooter)
    {
        float old = Skein;
        // The loss is PerShot × the shot's Wear; a missing shot counts as Wear 1, and negative
        // wear counts as 0. For example, Skein 0.3 with PerShot 0.05 and Wear 2 gives 0.2.
        float v = old - W.PerShot * Math.Max(0f, shot?.Wear ?? 1f);
        // Reaching 0 always snaps. Below SnapBelow, the skein snaps with probability SnapChance on
        // each shot.
        bool snap = v <= 0f || (v < W.SnapBelow && World.Rand.NextDouble() < W.SnapChance);
        Skein = snap ? 0 : v;
        var sp = (shooter as EntityPlayer)?.Player as IServerPlayer;
        if (snap)
        {
            SoundP("game:sounds/effect/clothrip", 0.6f, 48); SoundP("game:sounds/block/woodcreak_4", 1.3f, 48, 1f);
            Err(sp, "onager-skein-snapped");
            // If snap damage breaks the engine, the method returns without also applying recoil.
            if (SiegeHp.Damage(this, MaxHp, W.SnapHp)) { Break(null); return; }
        }
        else if (old >= W.SnapBelow && v < W.SnapBelow) Err(sp, "onager-skein-weak");
        // recoil damage on every shot; 0 switches it off
        if (D.RecoilHp > 0f && SiegeHp.Damage(this, MaxHp, D.RecoilHp)) Break(null);
    }

    public override bool ReceiveDamage(DamageSource src, float damage)
    {
        // Only the server applies damage, and healing is ignored. Returning false tells the caller
        // no damage was taken.
        if (Api.Side != EnumAppSide.Server || !Alive || src == null || src.Type == EnumDamageType.Heal) return false;
        // The per-type multiplier can bring damage to zero, which is then ignored.
        float dmg = damage * SiegeHp.TypeMul(D, src.Type);
        if (dmg <= 0f) return false;
        if (SiegeHp.Damage(this, MaxHp, dmg)) Break(src);
        return true;
    }

    /// <summary>Drops salvage, wheels and the loaded shot, then removes the engine.</summary>
    void Break(DamageSource src)
    {
        // Guards against a second break in the same tick, for example from snap damage followed by
        // recoil.
        if (!Alive) return;
        // Errors while dropping items are logged, but Die still runs afterwards.
        try
        {
            if (D.Salvage != null) foreach (var part in D.Salvage) SiegeHp.Drop(World, Pos.XYZ, part.Code, part.Type, part.Qty);
            ReleaseTow(null); DropWheels(Pos.XYZ);
            var st = WatchedAttributes.GetItemstack(KAmmo);
            if (st != null)
            {
                st.ResolveBlockOrItem(World);
                if (st.Collectible != null) World.SpawnItemEntity(st, Pos.XYZ.Add(0, 1, 0));
                WatchedAttributes.RemoveAttribute(KAmmo);
            }
            SiegeHp.BreakFx(this);
        }
        catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, разрушение: {0}", ex); }
        Die(EnumDespawnReason.Death, src);
    }

    void TryLoad(EntityAgent by, ItemSlot slot, IServerPlayer sp)
    {
        // The held stack is checked before TakeOut, so a click with a wrong item consumes nothing.
        if (OnagerShotStats.Of(slot?.Itemstack) == null) { Err(sp, "onager-noammo"); return; }
        var st = slot.TakeOut(1);
        slot.MarkDirty();
        if (st == null) return;
        // Any leftover shot is dropped first, so a new load never destroys an older stack.
        if (WatchedAttributes.GetItemstack(KAmmo) != null) DropAmmo();
        WatchedAttributes.SetItemstack(KAmmo, st);
        WatchedAttributes.SetString(KKind, OnagerShotStats.KindOf(st));
        // KLoader holds the entity id for the client loading pose; KLoaderUid lets that player
        // fire later through CanOperate.
        WatchedAttributes.SetLong(KLoader, by.EntityId);
        if (sp != null && sp.PlayerUID != null)
        {
            WatchedAttributes.SetString(KLoaderUid, sp.PlayerUID);
            crewSeenMs = World.ElapsedMilliseconds;
        }
        // count every load so clients replay the loading pose
        WatchedAttributes.SetInt(KLoadSeq, WatchedAttributes.GetInt(KLoadSeq) + 1);
        Phase = Loaded;
        Sound("game:sounds/effect/clayform", 12);
    }

    public void TryFire(EntityAgent by, IServerPlayer sp)
    {
        // Fire requests in any other phase are ignored silently.
        if (Phase != Loaded) return;
        // The engine must be within FireYawToleranceDeg of the aimed yaw. For example, with a 2°
        // tolerance, a throw 5° off is refused until the turn finishes.
        if (WatchedAttributes.HasAttribute(KTargetYaw) && Math.Abs(GameMath.AngleRadDistance(Pos.Yaw, WatchedAttributes.GetFloat(KTargetYaw))) > P.FireYawToleranceDeg * GameMath.DEG2RAD)
        {
            Err(sp, "onager-turning");
            return;
        }
        // Firing is set at once, so repeated clicks and aim messages are rejected during the
        // throw.
        Phase = Firing;
        // Yaw and speed are captured now; Release uses these copies.
        float yaw = Pos.Yaw, speed = Speed;
        SoundP("game:sounds/effect/latch", 0.8f, 32);           // trigger released
        SoundP("game:sounds/block/woodcreak_2", 0.7f, 32);

        // Timeline of the throw: the shot leaves at ReleaseMs, the stop sounds play 40 ms later,
        // and the engine returns to Rest at LaunchMs.
        World.RegisterCallback(_ => Release(by, yaw, speed), (int)P.ReleaseMs);
        World.RegisterCallback(_ =>
        {
            if (!Alive) return;
            SoundP("game:sounds/thud", 0.55f, 64); SoundP("game:sounds/block/largedoor-close", 0.6f, 64);  // arm hits the stop
            SoundP("game:sounds/block/woodcreak_4", 0.8f, 32, 0.7f);
        }, (int)P.ReleaseMs + 40);
        World.RegisterCallback(_ =>
        {
            // Checking Phase == Firing avoids overwriting a phase that changed in the meantime.
            if (Alive && Phase == Firing) { Wind = 0; Phase = Rest; }
        }, (int)P.LaunchMs);
    }

    void Release(EntityAgent shooter, float yaw, float speed)
    {
        // The entity may have died between the trigger and the release.
        if (!Alive) return;
        try
        {
            var st = WatchedAttributes.GetItemstack(KAmmo);
            st?.ResolveBlockOrItem(World);
            WatchedAttributes.SetString(KKind, "");
            // The ammo and sling kind are cleared before the projectile is built.
            WatchedAttributes.RemoveAttribute(KAmmo);

            var shot = OnagerShotStats.Of(st);
            // Without a valid shot nothing is thrown, and the LaunchMs callback still returns the
            // engine to Rest.
            if (shot == null) return;

            // the dialled speed is capped by what the current skein can give
            speed = Math.Min(speed, MaxSpeedFor(shot));
            var r = World.Rand;
            float mul = SpreadMul;
            // Speed is scattered uniformly by ±SpreadSpeed × mul. For example, SpreadSpeed 0.03
            // and mul 2 gives ±6%.
            float spd = speed * (1 + (float)(r.NextDouble() * 2 - 1) * P.SpreadSpeed * mul);
            // Yaw is scattered by ±SpreadYawDeg × mul degrees, converted to radians.
            float yawJ = yaw + (float)(r.NextDouble() * 2 - 1) * P.SpreadYawDeg * mul * GameMath.DEG2RAD;

            var launch = LaunchPoint(yaw); // launch point uses the aimed yaw, only the velocity is scattered
            var vel = OnagerBallistics.Velocity(yawJ, spd, P.LaunchAngleDeg, P.YawOffsetDeg);

            // The projectile's entity code reuses the shot item's code path in the lorrivel
            // domain.
            var asset = new AssetLocation("lorrivel", st.Collectible.Code.Path);
            var type = World.GetEntityType(asset);
            if (type == null) { Api.Logger.Error("[braveria] онагр: нет сущности {0}", asset); return; }
            // Any other entity class is discarded without spawning.
            if (World.ClassRegistry.CreateEntity(type) is not EntityOnagerStone stone) return;
            stone.Setup(launch, vel, P, shot, shooter, st, EntityId);
            // The position is written again after Setup, before the entity is spawned.
            stone.Pos.X = launch.X;
            stone.Pos.Y = launch.Y;
            stone.Pos.Z = launch.Z;
            World.SpawnEntity(stone);

            World.PlaySoundAt(new AssetLocation("game:sounds/effect/swoosh"), launch.X, launch.Y, launch.Z, null, 0.75f, 48);
            World.PlaySoundAt(new AssetLocation("game:sounds/tool/sling1"), launch.X, launch.Y, launch.Z, null, 0.6f, 48);
            // Wear is applied after the shot is spawned, so this shot used the speed cap from
            // before the wear.
            ApplyWear(shot, shooter);
        }
        catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, бросок: {0}", ex); }
    }

    /// <summary>Aim request from a client: target yaw and launch speed, or a fire request that goes through the same checks as a click.</summary>
    public void ServerAim(IServerPlayer plr, OnagerAimMsg m)
    {
        // Aiming and firing are ignored while towed.
        if (Towed) return;
        // The refusal message is sent only for fire requests; a refused aim is silently dropped.
        if (!CanOperate(plr)) { if (m.Fire) Err(plr, "onager-not-crew"); return; }
        // A fire request goes through the same checks as a click, including the yaw tolerance.
        if (m.Fire) { TryFire(plr.Entity, plr); return; }
        // NaN or infinite values would spread into the yaw and speed attributes, so such messages
        // are dropped.
        if (Phase == Firing || float.IsNaN(m.Yaw) || float.IsNaN(m.Speed) || float.IsInfinity(m.Yaw) || float.IsInfinity(m.Speed)) return;
        // aiming a resting or unmanned engine makes the player its crew
        if (Phase == Rest || string.IsNullOrEmpty(WatchedAttributes.GetString(KCrew))) SetCrew(plr);
        else if (WatchedAttributes.GetString(KCrew) == plr.PlayerUID) crewSeenMs = World.ElapsedMilliseconds;
        // The yaw is wrapped into 0..2π. For example, -0.5 becomes about 5.78.
        WatchedAttributes.SetFloat(KTargetYaw, GameMath.Mod(m.Yaw, GameMath.TWOPI));
        // The speed is kept between MinSpeed and what the current skein allows for the loaded
        // shot.
        Speed = GameMath.Clamp(m.Speed, P.MinSpeed, MaxSpeedFor(LoadedShot()));
    }

    void PickUp(EntityAgent by)
    {
        // The wheels go to the picking player first and are dropped if they do not fit.
        ReleaseTow(null); DropWheels(Pos.XYZ, by);
        var give = World.GetItem(new AssetLocation("lorrivel", "onager"));
        if (give != null)
        {
            var st = new ItemStack(give, 1);
            // The engine item goes to the player, or is dropped at the engine if the inventory is
            // full.
            if (!by.TryGiveItemStack(st)) World.SpawnItemEntity(st, Pos.XYZ);
        }
        var loaded = WatchedAttributes.GetItemstack(KAmmo);
        if (loaded != null)
        {
            loaded.ResolveBlockOrItem(World);
            if (!by.TryGiveItemStack(loaded)) World.SpawnItemEntity(loaded, Pos.XYZ);
        }
        // The PickedUp reason sets this despawn apart from a break.
        Die(EnumDespawnReason.PickedUp);
    }

    // ---------- client ----------

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (capi == null || capi.IsGamePaused || !Alive) return;
        try { ClientFrame(dt); }
        catch (Exception ex) { if (!warned) { warned = true; capi.Logger.Warning("[braveria] онагр, кадр: {0}", ex); } }
    }

    void ClientFrame(float dt)
    {
        // Easing rate per second: each frame closes min(1, dt × 10) of the gap. For example, at dt
        // 0.016 that is 16% of the remaining angle.
        const float OmegaMax = 10f;

        float target = WatchedAttributes.GetFloat(KYaw, Pos.Yaw);
        float dy = GameMath.AngleRadDistance(shownYaw, target);
        // Below 0.0005 rad the eased yaw snaps to the target, so it ends exactly on it.
        shownYaw = Math.Abs(dy) < 0.0005f ? target : shownYaw + dy * Math.Min(1, dt * OmegaMax);
        // On the client, the entity yaw is overwritten with the eased value every frame.
        Pos.Yaw = shownYaw;

        var am = AnimManager;
        if (am?.Animator == null)
        {
            // Warns once; without an animator the remaining frame logic is skipped.
            if (!noAnimWarned) { noAnimWarned = true; capi.Logger.Warning("[braveria] онагр: нет аниматора (Animator == null) — анимации не играют"); }
            return;
        }

        int state = Phase;
        // Only the frame that enters Firing restarts the launch animation and resets the eased
        // wind to 0.
        if (state == Firing && prevState != Firing)
        {
            am.StopAnimation("wind");
            am.StopAnimation("launch"); // restart the throw from its first frame
            am.StartAnimation(MetaOf("launch", 1f, EnumAnimationBlendMode.Average));
            launchStartMs = capi.World.ElapsedMilliseconds;
            shownWind = 0;
        }
        prevState = state;

        if (state == Winding || state == Cocked || state == Loaded)
        {
            if (am.IsAnimationActive("launch")) am.StopAnimation("launch");
            float goalWind = state == Winding ? Wind : 1f;           // cocked and loaded hold the arm fully wound
            // The shown wind eases at a rate of 6 per second. For example, shownWind 0.5 gives
            // frame 45 of 90.
            shownWind += (goalWind - shownWind) * Math.Min(1, dt * 6);
            SetFrame(am, "wind", shownWind * WindFrames, EnumAnimationBlendMode.Average);
        }
        else if (state == Rest)
        {
            if (am.IsAnimationActive("wind")) am.StopAnimation("wind");
            shownWind = 0;
            // The launch animation is allowed to finish, then stopped 3 seconds after it started.
            if (am.IsAnimationActive("launch") && capi.World.ElapsedMilliseconds - launchStartMs > 3000) am.StopAnimation("launch");
        }

        CrewAnims();
        RollWheels(am, dt);

        // Normalized dialled speed. For example, MinSpeed 20, MaxSpeed 40 and Speed 30 give 0.5,
        // which is frame 15. The 0.01 floor avoids dividing by a zero span.
        float t = GameMath.Clamp((Speed - P.MinSpeed) / Math.Max(0.01f, P.MaxSpeed - P.MinSpeed), 0, 1);
        SetFrame(am, "tension", t * TensionFrames, EnumAnimationBlendMode.Add); // tension follows the dialled speed
    }

    AnimationMetaData MetaOf(string code, float speed, EnumAnimationBlendMode blend)
    {
        // Uses the animation meta defined for the entity when one exists; otherwise builds one
        // from the code with the given speed and blend mode.
        if (Properties.Client?.AnimationsByMetaCode != null && Properties.Client.AnimationsByMetaCode.TryGetValue(code, out var meta)) return meta;
        return new AnimationMetaData { Code = code, Animation = code, AnimationSpeed = speed, BlendMode = blend, EaseInSpeed = 30, EaseOutSpeed = 30 };
    }

    /// <summary>Holds an animation at a fixed frame.</summary>
    void SetFrame(IAnimationManager am, string code, float frame, EnumAnimationBlendMode blend)
    {
        // Started at speed 0 so it never advances on its own; the frame is written on every call.
        if (!am.IsAnimationActive(code)) am.StartAnimation(MetaOf(code, 0, blend));
        var running = am.GetAnimationState(code);
        if (running == null) return;
        // Negative frames are clamped to 0. Full weight and easing make the held frame show at
        // once.
        running.CurrentFrame = Math.Max(0, frame);
        running.BlendedWeight = 1;
        running.EasingFactor = 1;
    }

    // crew poses (client side, on the players themselves): the winder cranks while the wind moves, the loader plays a short placing pose

    /// <summary>Winding pose while the wind value keeps changing; loading pose for 0.9 s whenever a new load is counted.</summary>
    void CrewAnims()
    {
        long now = capi.World.ElapsedMilliseconds;
        float w = Wind;
        if (Math.Abs(w - lastWindSeen) > 1e-05f) { lastWindSeen = w; windMovedMs = now; }
        // The winder is posed only while the wind has changed within the last 600 ms, so a paused
        // winder stops cranking.
        var winder = Phase == Winding && now - windMovedMs < 600
            ? World.GetEntityById(WatchedAttributes.GetLong(KWinder)) as EntityAgent : null;
        if (posedWinder != null && posedWinder != winder)
        { posedWinder.AnimManager?.StopAnimation(WindPose.Code); posedWinder = null; } // winder changed or stopped: end the old pose
        if (winder?.AnimManager != null && winder.Alive)
        {
            if (!winder.AnimManager.IsAnimationActive(WindPose.Code)) winder.AnimManager.StartAnimation(WindPose);
            posedWinder = winder;
        }

        int ls = WatchedAttributes.GetInt(KLoadSeq);
        // The first frame records the count without posing.
        if (loadSeqSeen < 0) { loadSeqSeen = ls; return; }
        if (ls != loadSeqSeen)
        {
            loadSeqSeen = ls;
            var loader = World.GetEntityById(WatchedAttributes.GetLong(KLoader)) as EntityAgent;
            if (loader?.AnimManager != null && loader.Alive)
            {
                loader.AnimManager.StartAnimation(LoadPose);
                // The load pose is stopped after 900 ms.
                capi.World.RegisterCallback(_ => loader.AnimManager?.StopAnimation(LoadPose.Code), 900);
            }
        }
    }

    /// <summary>
    /// Heavy arm weights make the grinding motion dominate the arms, while the torso is only
    /// lightly affected.
    /// </summary>
    static readonly AnimationMetaData WindPose = new()
    {
        Code = "bladegrinding", Animation = "bladegrinding", AnimationSpeed = 1.2f, EaseInSpeed = 10, EaseOutSpeed = 6,
        BlendMode = EnumAnimationBlendMode.AddAverage,
        ElementWeight = new Dictionary<string, float>
        {
            ["LowerTorso"] = 2,
            ["UpperArmR"] = 20, ["LowerArmR"] = 20,
            ["UpperArmL"] = 20, ["LowerArmL"] = 20,
            ["ItemAnchor"] = 20
        }
    };

    /// <summary>Short two-handed placing pose on the arms while a shot is loaded.</summary>
    static readonly AnimationMetaData LoadPose = new()
    {
        Code = "twohandplaceblock", Animation = "twohandplaceblock", AnimationSpeed = 1.2f, EaseInSpeed = 10, EaseOutSpeed = 3,
        BlendMode = EnumAnimationBlendMode.Add,
        ElementWeight = new Dictionary<string, float>
        {
            ["UpperArmR"] = 8, ["LowerArmR"] = 8, ["UpperArmL"] = 8, ["LowerArmL"] = 8
        },
        ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>
        {
            ["UpperArmR"] = EnumAnimationBlendMode.AddAverage, ["LowerArmR"] = EnumAnimationBlendMode.AddAverage,
            ["UpperArmL"] = EnumAnimationBlendMode.AddAverage, ["LowerArmL"] = EnumAnimationBlendMode.AddAverage
        }
    };

    // ---------- crew wheels & towing ----------

    /// <summary>Skid elements shown while no wheels are fitted; removed from the shape once wheels are on.</summary>
    static readonly string[] SkidNames = { "SkidF", "SkidB", "SkidShoeFL", "SkidShoeFR", "SkidShoeBL", "SkidShoeBR" };

    /// <summary>Ground contact points used by the cart while towing.</summary>
    static readonly (double, double)[] Footprint =
    {
        (0, 0), (2.2, 0), (2.2, 1), (2.2, -1), (1.5, 1.15), (1.5, -1.15),
        (-0.9, 1.15), (-0.9, -1.15), (-2.2, 0.9), (-2.2, -0.9), (-2.9, 0)
    };

    /// <summary>
    /// Wheels are fitted when the synced flag is true.
    /// </summary>
    public bool Wheeled => WatchedAttributes.GetBool(KWheels);
    public long TowerId => WatchedAttributes.GetLong(KTower);
    /// <summary>
    /// Towed whenever a tower id is stored, which ToggleTow and the cart manage.
    /// </summary>
    public bool Towed => TowerId != 0;

    /// <summary>With wheels the skids are removed; without them every Wheel* and Axle* element subtree is removed.</summary>
    public static void ApplyWheels(Shape shape, bool wheeled)
    {
        if (wheeled)
        {
            foreach (var name in SkidNames) shape.RemoveElementByName(name, StringComparison.Ordinal);
            return;
        }
        // Names are collected first and removed afterwards, so the element tree is not changed
        // while it is being walked.
        var all = new List<string>();
        CollectWheel(shape.Elements, all);
        foreach (var name in all) shape.RemoveElementByName(name, StringComparison.Ordinal);
    }

    static void CollectWheel(ShapeElement[] els, List<string> into)
    {
        if (els == null) return;
        foreach (var e in els)
        {
            if (e == null || e.Name == null) continue;
            // A matching element is taken whole with its subtree, so its children are not
            // searched.
            if (e.Name.StartsWith("Wheel", StringComparison.Ordinal) || e.Name.StartsWith("Axle", StringComparison.Ordinal)) into.Add(e.Name);
            else CollectWheel(e.Children, into);
        }
    }

    static bool IsWheelsItem(ItemStack st) => st?.Collectible?.Code != null && st.Collectible.Code.Domain == "lorrivel" && st.Collectible.Code.Path == "onagerwheels";

    bool TryFitWheels(ItemSlot slot, IServerPlayer sp)
    {
        // Any other item returns false, so the click continues down the chain in OnInteract.
        if (!IsWheelsItem(slot?.Itemstack)) return false;
        if (Wheeled) { Err(sp, "onager-wheels-already"); return true; }
        if (Phase != Rest || WatchedAttributes.GetItemstack(KAmmo) != null) { Err(sp, "onager-wheels-rest"); return true; } // only an unloaded engine at rest
        // Creative players keep the item; all others, including a null player, spend one.
        if (sp == null || sp.WorldData.CurrentGameMode != EnumGameMode.Creative) { slot.TakeOut(1); slot.MarkDirty(); }
        WatchedAttributes.SetBool(KWheels, true);
        SoundP("game:sounds/block/planks", 0.8f, 16);
        Sound("game:sounds/effect/latch", 12, 0.7f);
        return true;
    }

    /// <summary>Gives the fitted wheels back to the given entity, or drops them at the position.</summary>
    void DropWheels(Vec3d at, EntityAgent giveTo = null)
    {
        if (!Wheeled) return;
        var give = World.GetItem(new AssetLocation("lorrivel", "onagerwheels"));
        // If the wheels item is not registered, nothing is returned.
        if (give == null) return;
        var st = new ItemStack(give, 1);
        if (giveTo == null || !giveTo.TryGiveItemStack(st)) World.SpawnItemEntity(st, at);
    }

    SiegeCart cart;
    /// <summary>
    /// The cart is created on first use and shares the KTower key. Its callbacks send notices, play
    /// sounds and publish the towed yaw to clients through KYaw.
    /// </summary>
    SiegeCart Cart => cart ??= new SiegeCart(this, KTower,
        new CartProps { TowSpeed = P.TowSpeed, TowTurnDegPerSec = P.TowTurnDegPerSec, TowHitch = P.TowHitch,
                        TowGrab = P.TowGrab, TowBreak = P.TowBreak, TowSlow = P.TowSlow, WheelCircumference = P.WheelCircumference },
        P.YawOffsetDeg, Footprint) { Err = (sp, key) => Err(sp, key), SoundP = (loc, pitch, range, vol) => SoundP(loc, pitch, range, vol), OnYaw = y => WatchedAttributes.SetFloat(KYaw, y) };

    void ToggleTow(EntityAgent by, IServerPlayer sp)
    {
        // A second ctrl-click by the current tower releases the tow.
        if (Towed && TowerId == by.EntityId) { ReleaseTow(null); return; }
        if (!Wheeled) { Err(sp, "onager-tow-nowheels"); return; }
        if (Phase != Rest || WatchedAttributes.GetItemstack(KAmmo) != null) { Err(sp, "siege-tow-rest"); return; }
        // The crew check applies only when not already towed; grabbing an engine someone else tows
        // is left to Cart.Grab.
        if (!Towed && !CanOperate(sp)) { Err(sp, "onager-not-crew"); return; }
        // After a successful grab the aimed yaw is removed, so the server does not turn the engine
        // back once the tow ends.
        if (Cart.Grab(by, sp)) WatchedAttributes.RemoveAttribute(KTargetYaw);
    }

    public void ReleaseTow(string why) => Cart.Release(why);

    /// <summary>Clears the towing state from the given entity.</summary>
    public static void ClearTowStat(EntityAgent e) => SiegeCart.ClearStat(e);

    void TowTick(float dt)
    {
        if (Phase != Rest || !Wheeled) { ReleaseTow(null); return; } // only a resting engine on wheels can be towed
        Cart.Tick(dt);
    }

    void RollWheels(IAnimationManager am, float dt)
    {
        // Without wheels the roll state is reset and no roll animation is held.
        if (!Wheeled) { Cart.ResetRoll(); return; }
        SetFrame(am, "roll", Cart.RollFrame(), EnumAnimationBlendMode.Add);
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        base.OnEntityDespawn(despawn);
        // The tow is released on the server only; the client clears the winding pose and its
        // renderer.
        if (Api?.Side == EnumAppSide.Server) ReleaseTow(null);
        posedWinder?.AnimManager?.StopAnimation(WindPose.Code);
        capi?.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }

    public void Dispose()
    {
    }

    void TowHelp(List<WorldInteraction> list)
    {
        // Towing and wheel hints appear only at rest, matching ToggleTow and TryFitWheels.
        if (Phase != Rest) return;
        if (Wheeled) list.Add(new WorldInteraction { ActionLangCode = Towed ? "lorrivel:siege-help-untow" : "lorrivel:siege-help-tow", MouseButton = EnumMouseButton.Right, HotKeyCode = "ctrl" });
        else { var wheels = World.GetItem(new AssetLocation("lorrivel", "onagerwheels")); if (wheels != null) list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-wheels", MouseButton = EnumMouseButton.Right, Itemstacks = new[] { new ItemStack(wheels, 1) } }); }
    }

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player)
    {
        var list = new List<WorldInteraction>();
        switch (Phase)
        {
            case Rest:
            case Winding:
                // Winding is offered only while the skein is not broken, and reskeining only at
                // rest with a worn skein.
                if (Skein > 0.001f)
                    list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-wind", MouseButton = EnumMouseButton.Right });
                if (Phase == Rest && Skein < 0.999f)
                    list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-reskein", MouseButton = EnumMouseButton.Right, Itemstacks = ReskeinStacks(world) });
                break;
            case Cocked:
            {
                // Built once and stored in a static field, so every engine shares the same shot
                // list.
                if (ammoHelp == null) ammoHelp = BuildAmmoHelp(world);
                list.AddRange(ammoHelp);
                break;
            }

            case Loaded:
                list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-fire", MouseButton = EnumMouseButton.Right });
                break;
        }
        TowHelp(list);
        // sneak + right-click opens aiming
        list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-aim", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" });
        if (player != null && player.WorldData.CurrentGameMode == EnumGameMode.Creative)
            list.Add(new WorldInteraction { ActionLangCode = "lorrivel:onager-help-pickup", MouseButton = EnumMouseButton.Left, HotKeyCode = "shift" });
        return list.ToArray();
    }

    ItemStack[] reskeinStacks;
    static WorldInteraction[] ammoHelp;

    ItemStack[] ReskeinStacks(IWorldAccessor world)
    {
        // Cached per engine after the first build.
        if (reskeinStacks != null) return reskeinStacks;
        var outs = new List<ItemStack>();
        if (W.Reskein != null)
            foreach (var c in W.Reskein) outs.AddRange(SiegeHp.Samples(world, c.Code, 1, 4));
        return reskeinStacks = outs.ToArray();
    }

    WorldInteraction[] BuildAmmoHelp(IWorldAccessor world)
    {
        var alts = new List<ItemStack>();
        // Lists every item whose code matches onagershot-* in the lorrivel domain.
        foreach (var item in world.SearchItems(new AssetLocation("lorrivel", "onagershot-*"))) alts.Add(new ItemStack(item, 1));
        return new[] { new WorldInteraction { ActionLangCode = "lorrivel:onager-help-load", MouseButton = EnumMouseButton.Right, Itemstacks = alts.ToArray() } };
    }

    public override string GetInfoText()
    {
        var sb = new StringBuilder(base.GetInfoText());
        string state = Phase switch
        {
            Winding => Lang.Get("lorrivel:onager-state-winding", (int)(Wind * 100)),
            Cocked => Lang.Get("lorrivel:onager-state-cocked"),
            Loaded => Lang.Get("lorrivel:onager-state-loaded"),
            Firing => Lang.Get("lorrivel:onager-state-firing"),
            _ => Lang.Get("lorrivel:onager-state-rest")
        };
        sb.AppendLine().Append(state);
        var shot = LoadedShot() ?? OnagerShotStats.Default;
        // The range shown uses the dialled speed capped by the skein, with the default shot when
        // nothing is loaded.
        sb.AppendLine().Append(Lang.Get("lorrivel:onager-range", (int)Math.Round(P.FlatRange(Math.Min(Speed, MaxSpeedFor(shot))))));
        float k = Skein;
        // A skein of 0.001 or less reads as broken, and below SnapBelow as weak. For example, 0.18
        // with SnapBelow 0.25 shows weak at 18%.
        sb.AppendLine().Append(Lang.Get(k <= 0.001f ? "lorrivel:onager-skein-info-broken" : k < W.SnapBelow ? "lorrivel:onager-skein-info-weak" : "lorrivel:onager-skein-info", (int)Math.Round(k * 100)));
        sb.AppendLine().Append(SiegeHp.InfoLine(this, MaxHp));
        if (Wheeled) sb.AppendLine().Append(Lang.Get(Towed ? "lorrivel:siege-info-towed" : "lorrivel:onager-info-wheels"));
        var loaded = WatchedAttributes.GetItemstack(KAmmo);
        if (loaded != null)
        {
            // The stack is resolved before its name is read; an unresolved stack adds no line.
            if (loaded.Collectible == null) loaded.ResolveBlockOrItem(World);
            if (loaded.Collectible != null) sb.AppendLine().Append(Lang.Get("lorrivel:onager-loaded-with", loaded.GetName()));
        }
        return sb.ToString();
    }
}
