/*
 * Shared flight math and the onager's registration, server aim channel and client aiming overlay.
 * OnagerBallistics is static and world-driven, so the server and the aiming client compute the
 * same trajectory from yaw, speed, launch angle and gravity. On the server, OnAimMsg throttles
 * each player's aim packets, checks range and crew rights, then passes the message to
 * EntityOnager.ServerAim. On the client, a Shift+right-click selects an onager, and AimTick then
 * ray-traces the look target, smooths it and solves yaw and speed. It sends changed values, draws
 * the simulated path as particles and highlights the landing circle and nearby FortSystem blocks.
 */
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BraveRia;

/// <summary>Полёт снаряда — одна формула для сервера и для прицельной линии в руке оператора.</summary>
public static class OnagerBallistics
{
    /// <summary>
    /// Integration step of Simulate, about 1/120 s, so the client's maxT of 12 s means up to
    /// roughly 1440 collision samples per tick.
    /// </summary>
    public const float Dt = 0.008333334f;

    /// <summary>Вперёд техники с учётом поворота корпуса на угол orientationOffset от yaw.</summary>
    public static Vec3d Forward(float yaw, float offsetDeg)
    {
        // Yaw is already in radians and only the offset is converted; with yaw 0 and offset 0 the
        // result is +Z (0,0,1).
        double y = yaw + offsetDeg * GameMath.DEG2RAD;
        return new Vec3d(System.Math.Sin(y), 0, System.Math.Cos(y));
    }

    /// <summary>Yaw корпуса, смотрящий вперёд-на-цель; dx/dz — теоретическая цель минус пост.</summary>
    public static float YawToward(double dx, double dz, float offsetDeg)
    {
        // Inverse of Forward: Atan2(dx, dz) matches Forward's (Sin, Cos) order, so
        // Forward(YawToward(dx,dz,off),off) points along (dx,dz); e.g. dx=1, dz=0, off=0 gives π/2
        // and Forward returns +X.
        return (float)(System.Math.Atan2(dx, dz) - offsetDeg * GameMath.DEG2RAD);
    }

    /// <summary>
    /// Splits speed into a horizontal part along Forward (cos of the launch angle) and a vertical
    /// part (sin); at 45° and speed 10 both parts are about 7.07.
    /// </summary>
    public static Vec3d Velocity(float yaw, float speed, float angleDeg, float offsetDeg)
    {
        Vec3d f = Forward(yaw, offsetDeg);
        double cs = System.Math.Cos(angleDeg * GameMath.DEG2RAD), sn = System.Math.Sin(angleDeg * GameMath.DEG2RAD);
        return new Vec3d(f.X * cs * speed, sn * speed, f.Z * cs * speed);
    }

    /// <summary>
    /// Closed-form drag-free position at time t; gravity only lowers Y, by g·t²/2.
    /// </summary>
    public static Vec3d At(Vec3d start, Vec3d vel, float g, double t) =>
        new(start.X + vel.X * t, start.Y + vel.Y * t - 0.5 * g * t * t, start.Z + vel.Z * t);

    /// <summary>Скорость, при которой горизонтальный пробег на фиксированном угле ровно dx,dz,dy. Падает, если цель выше/дальше.</summary>
    public static bool SolveSpeed(Vec3d from, Vec3d target, float g, float angleDeg, out float speed)
    {
        // Solves y = x·tanθ − g·x²/(2v²cos²θ) for v at x = horiz, y = dy; e.g. θ=45°, horiz=20,
        // dy=0, g=10 gives den=20, v²=200, v≈14.14, matching range v²·sin2θ/g = 20.
        double dx = target.X - from.X, dz = target.Z - from.Z;
        double horiz = System.Math.Sqrt(dx * dx + dz * dz), dy = target.Y - from.Y;
        double r = angleDeg * GameMath.DEG2RAD, c = System.Math.Cos(r);
        double den = 2 * c * c * (horiz * System.Math.Tan(r) - dy);
        speed = 0;
        // den near or below zero means the target lies on or above the straight launch line, so no
        // speed reaches it; speed stays 0 and the caller must choose its own value.
        if (den <= 0.01) return false;
        speed = (float)System.Math.Sqrt(g * horiz * horiz / den);
        return true;
    }

    // Коллайдер берём честно — блок, над которым снижающийся камень касается дерна, тоже блок.
    public static bool Solid(IWorldAccessor world, Vec3d p, BlockPos bp)
    {
        // Anything at or below Y 0 counts as solid, so a flight never runs past the world floor.
        if (p.Y <= 0) return true;
        // The caller's BlockPos is overwritten here to avoid allocating one per sample.
        bp.Set((int)System.Math.Floor(p.X), (int)System.Math.Floor(p.Y), (int)System.Math.Floor(p.Z));
        Block b = world.BlockAccessor.GetBlock(bp);
        if (b == null || b.Id == 0) return false;
        Cuboidf[] boxes = b.GetCollisionBoxes(world.BlockAccessor, bp);
        if (boxes == null) return false;
        // Offsets inside the block compared with collision boxes in block-local units; bounds are
        // inclusive, so touching a box edge counts as a hit.
        double lx = p.X - bp.X, ly = p.Y - bp.Y, lz = p.Z - bp.Z;
        foreach (Cuboidf f in boxes)
            if (f != null && lx >= f.X1 && lx <= f.X2 && ly >= f.Y1 && ly <= f.Y2 && lz >= f.Z1 && lz <= f.Z2) return true;
        return false;
    }

    /// <summary>Точка падения. Траектория в path (раз в pathEvery секунд полёта) — клиент рисует её сам.</summary>
    public static Vec3d Simulate(IWorldAccessor world, Vec3d start, Vec3d vel, float g, float maxT, out float tHit, System.Collections.Generic.List<Vec3d> path = null, float pathEvery = 0.05f)
    {
        BlockPos tmp = new(0);
        Vec3d last = start;
        float nextPath = 0;
        // Sampling starts one step after launch, so the launch point itself is never tested; path
        // gets the first sample because nextPath starts at 0, then roughly one every pathEvery
        // seconds.
        for (float t = Dt; t <= maxT; t += Dt)
        {
            Vec3d p = At(start, vel, g, t);
            // Returns the last free sample before the hit, or start if the very first step is
            // blocked, so the landing point sits outside the block.
            if (Solid(world, p, tmp)) { tHit = t; return last; }
            if (path != null && t >= nextPath) { path.Add(p); nextPath += pathEvery; }
            last = p;
        }
        // No hit within maxT: the final sample is returned and tHit equals maxT.
        tHit = maxT;
        return last;
    }
}

/// <summary>Онагр: регистрация, канал наводки, серверная проверка расчёта. Прицельная сетка — только у оператора.</summary>
public class OnagerSystem : ModSystem
{
    /// <summary>
    /// Same name on both sides; Start registers the message type, and each side attaches its
    /// handler later.
    /// </summary>
    public const string Channel = "lhonager";

    ICoreClientAPI capi;
    ICoreServerAPI sapi;

    // Наводка от игрока — не чаще 20/с; выстрел идёт мимо этой границы.
    readonly System.Collections.Generic.Dictionary<string, long> lastAimMs = new();
    // Отказ «не расчёт» не чаще раза в 2 с на игрока; при выстреле — всегда.
    readonly System.Collections.Generic.Dictionary<string, long> lastDenyMs = new();
    /// <summary>
    /// 50 ms allows 20 aim packets per second per player; 2000 ms spaces out repeated denial
    /// messages.
    /// </summary>
    const long AimThrottleMs = 50, DenyMsgMs = 2000;

    /// <summary>
    /// Onager this client is aiming; null when not aiming, and every client tick returns early
    /// then.
    /// </summary>
    EntityOnager aiming;

    // Клиент досылает сервер только когда курсор сдвинулся и не чаще раза в 0.1 с — иначе поворот мыши забивает канал.
    long lastSend;
    /// <summary>
    /// Reset to these far-off values whenever aiming starts, so the next computed aim is compared
    /// against them rather than against an earlier session.
    /// </summary>
    float sentYaw = 999, sentSpeed = -1;
    /// <summary>
    /// Smoothed aim point; null until the first aiming tick and after StopAim.
    /// </summary>
    Vec3d smoothTarget;

    // Буфер точек траектории, переиспользуется каждый тик.
    readonly System.Collections.Generic.List<Vec3d> path = new();

    // Подсветка блоков поражения — перерисовывается только при смене ячейки.
    string lastHl;
    /// <summary>
    /// Fixed highlight slot shared by Highlight and ClearHighlight, so each redraw replaces the
    /// previous set.
    /// </summary>
    const int HighlightSlot = 4711;

    public override void Start(ICoreAPI api)
    {
        api.RegisterEntity("LHInsignia.Onager", typeof(EntityOnager));
        api.RegisterEntity("LHInsignia.OnagerStone", typeof(EntityOnagerStone));
        api.RegisterEntity("LHInsignia.OnagerSite", typeof(EntityOnagerSite));
        api.RegisterItemClass("LHInsignia.OnagerKit", typeof(ItemOnagerKit));
        api.Network.RegisterChannel(Channel).RegisterMessageType<OnagerAimMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<OnagerAimMsg>(OnAimMsg);
        // Tow state is cleared on join; disconnect drops the player's throttle entries so both
        // dictionaries do not keep departed players.
        api.Event.PlayerJoin += p => EntityOnager.ClearTowStat(p?.Entity);
        api.Event.PlayerDisconnect += p =>
        {
            if (p?.PlayerUID != null) { lastAimMs.Remove(p.PlayerUID); lastDenyMs.Remove(p.PlayerUID); }
        };
    }

    void OnAimMsg(IServerPlayer plr, OnagerAimMsg m)
    {
        try
        {
            if (plr == null || plr.PlayerUID == null) return;
            long ms = sapi.World.ElapsedMilliseconds;
            // Fire packets bypass the throttle and do not update lastAimMs; aim packets at 1000 ms
            // and 1030 ms keep only the first, one at 1050 ms passes.
            if (!m.Fire && lastAimMs.TryGetValue(plr.PlayerUID, out long prev) && ms - prev < AimThrottleMs) return;
            // Stamped before the entity, range and crew checks, so rejected aim packets still
            // count toward the throttle.
            if (!m.Fire) lastAimMs[plr.PlayerUID] = ms;
            if (sapi.World.GetEntityById(m.EntityId) is not EntityOnager o || !o.Alive || plr.Entity == null) return;
            // Server allows UseRange+3 while the client drops aiming beyond UseRange+4.
            if (o.Pos.XYZ.SquareDistanceTo(plr.Entity.Pos.XYZ) > Sq(o.P.UseRange + 3)) return;
            if (!o.CanOperate(plr))
            {
                // A fire attempt always gets the denial message; plain aiming gets it at most once
                // per DenyMsgMs.
                if (m.Fire || !lastDenyMs.TryGetValue(plr.PlayerUID, out long pd) || ms - pd >= DenyMsgMs)
                {
                    lastDenyMs[plr.PlayerUID] = ms;
                    EntityOnager.Err(plr, "onager-not-crew");
                }
                return; // чужой не наводит и не жмёт курок
            }
            // Both aim updates and fire requests reach ServerAim; the Fire flag tells them apart.
            o.ServerAim(plr, m);
        }
        catch (System.Exception e) { sapi.Logger.Warning("[braveria] онагр, наводка: {0}", e); }
    }
    static double Sq(double v) => v * v;

    // ---------------- client ----------------

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Event.MouseDown += OnMouseDown;
        // Aim tick every 50 ms, wrapped through LHTicks.W.
        api.Event.RegisterGameTickListener(LHTicks.W("Onager AimTick", AimTick), 50);
    }

    void OnMouseDown(MouseEvent e)
    {
        IClientPlayer plr = capi.World?.Player;
        if (plr?.Entity == null || e.Button != EnumMouseButton.Right) return;
        bool sne = plr.Entity.Controls.ShiftKey;
        if (aiming != null)
        {
            // Shift+ПКМ во время наводки — снять наводку.
            if (sne) { StopAim(Lang.Get("lhinsignia:onager-aim-off")); e.Handled = true; return; }
            // Only phase 3 sends a fire request; other right-clicks while aiming stay unhandled
            // and reach the game.
            if (aiming.Phase == 3)
            {
                Send(aiming, true); // ПКМ при заряженном — залп
                e.Handled = true;
            }
            return;
        }
        // Наводить — Shift+ПКМ по онагру.
        if (!sne) return;
        if (plr.CurrentEntitySelection?.Entity is EntityOnager o && o.Alive)
        {
            // Sent values are reset so the first tick of a new session is treated as a change.
            aiming = o; sentYaw = 999; sentSpeed = -1;
            capi.ShowChatMessage(Lang.Get("lhinsignia:onager-aim-on"));
            e.Handled = true;
        }
    }

    void StopAim(string msg)
    {
        // Dropping smoothTarget makes the next session start from the raw target without easing.
        aiming = null; smoothTarget = null;
        ClearHighlight();
        if (msg != null) capi.ShowChatMessage(msg);
    }

    void ClearHighlight()
    {
        // Nothing drawn means nothing to clear; otherwise empty lists are sent to the slot to
        // erase it.
        if (lastHl == null) return;
        lastHl = null;
        capi.World.HighlightBlocks(capi.World.Player, HighlightSlot,
            new System.Collections.Generic.List<BlockPos>(), new System.Collections.Generic.List<int>(),
            EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);
    }

    void Send(EntityOnager o, bool fire, float yaw = 0, float speed = 0)
    {
        // Fire packets use the default yaw and speed of 0; only aim packets carry real values.
        capi.Network.GetChannel(Channel).SendPacket(new OnagerAimMsg { EntityId = o.EntityId, Yaw = yaw, Speed = speed, Fire = fire });
    }

    void AimTick(float dt)
    {
        if (aiming == null) return;
        // Any exception ends aiming, so a failing tick does not repeat and log every 50 ms.
        try { AimTickInner(); }
        catch (System.Exception e) { capi.Logger.Warning("[braveria] онагр, наводка (клиент): {0}", e); StopAim(null); }
    }

    void AimTickInner()
    {
        EntityPlayer plr = capi.World.Player?.Entity;
        EntityOnager o = aiming;
        if (plr == null || !o.Alive) { StopAim(null); return; }
        OnagerProps P = o.P;

        if (o.Pos.XYZ.SquareDistanceTo(plr.Pos.XYZ) > (P.UseRange + 4) * (P.UseRange + 4))
        { StopAim(Lang.Get("lhinsignia:onager-aim-far")); return; }

        // Точка прицела: блок или существо под взглядом, иначе — в пустое небо на полную дальность.
        Vec3d eye = plr.Pos.XYZ.Add(plr.LocalEyePos);
        BlockSelection blk = new();
        EntitySelection ent = new();
        // Blocks in the Meta render pass are ignored, and the ray skips the player, onagers and
        // stones so it cannot aim at the engine or its shot.
        BlockFilter bf = (BlockPos a, Block b) => b == null || !b.RenderPass.Equals(EnumChunkRenderPass.Meta);
        EntityFilter ef = (Entity e) => e.Alive && e.IsInteractable && e.EntityId != plr.EntityId && e is not EntityOnager && e is not EntityOnagerStone;
        capi.World.RayTraceForSelection(eye, plr.Pos.Pitch, plr.Pos.Yaw, P.AimRange, ref blk, ref ent, bf, ef);
        Vec3d raw;
        if (ent?.Entity != null) raw = ent.Entity.Pos.XYZ;
        else if (blk?.Position != null) raw = blk.Position.ToVec3d().Add(blk.HitPosition);
        else { Vec3f view = plr.Pos.GetViewVector(); raw = eye.AddCopy(view.X * P.AimRange, view.Y * P.AimRange, view.Z * P.AimRange); }

        // A jump of more than 8 blocks (64 squared) snaps to the raw target instead of easing
        // toward it.
        if (smoothTarget == null || smoothTarget.SquareDistanceTo(raw) > 64)
            smoothTarget = raw.Clone(); // первый тик или далёкий скачок — без сглаживания
        else
        {
            // Each tick closes 35% of the remaining gap; after three ticks 0.65³ ≈ 27% of a jump
            // is left.
            const double SK = 0.35; // сглаживание рывков прицела
            smoothTarget.Add((raw.X - smoothTarget.X) * SK, (raw.Y - smoothTarget.Y) * SK, (raw.Z - smoothTarget.Z) * SK);
        }
        Vec3d tgt = smoothTarget;

        // Совместное решение: ствол встаёт по азимуту на цель, скорость подобрана так, чтобы камень на этом угле упал именно в цель.
        OnagerShotStats stats = o.LoadedShot() ?? OnagerShotStats.Default;
        float vMax = o.MaxSpeedFor(stats);
        float yaw = OnagerBallistics.YawToward(tgt.X - o.Pos.X, tgt.Z - o.Pos.Z, P.YawOffsetDeg);
        // Yaw is taken from the onager's position first because the launch point itself depends on
        // yaw.
        Vec3d from = o.LaunchPoint(yaw);
        bool can = OnagerBallistics.SolveSpeed(from, tgt, P.Gravity, P.LaunchAngleDeg, out float spd);
        // An unsolvable target gets full speed and is flagged clamped, so the landing area turns
        // red.
        if (!can) spd = vMax;
        bool clamped = !can || spd < P.MinSpeed || spd > vMax;
        spd = GameMath.Clamp(spd, P.MinSpeed, vMax);

        // Досылать только при сдвиге и не чаще раза в 0.1 с.
        long ms = capi.World.ElapsedMilliseconds;
        // Sent only if yaw moved more than 0.003 rad or speed more than 0.03, and at least 100 ms
        // after the last send; a skipped change goes out on a later tick if it still differs.
        if (System.Math.Abs(GameMath.AngleRadDistance(sentYaw, yaw)) > 0.003f || System.Math.Abs(spd - sentSpeed) > 0.03f)
            if (ms - lastSend > 100) { Send(o, false, yaw, spd); sentYaw = yaw; sentSpeed = spd; lastSend = ms; }

        // Трасса и точка падения считаются на клиенте.
        path.Clear();
        // The client simulates up to 12 s of flight, recording a path point about every 0.045 s.
        Vec3d hit = OnagerBallistics.Simulate(capi.World, from, OnagerBallistics.Velocity(yaw, spd, P.LaunchAngleDeg, P.YawOffsetDeg),
            P.Gravity, 12, out _, path, 0.045f);
        int trCol = ColorUtil.ToRgba(200, 255, 245, 210);
        // The first three points near the launcher are skipped and every second point after that
        // is drawn.
        for (int i = 3; i < path.Count; i += 2) Dot(path[i], trCol, 0.5f);
        Highlight(hit, stats, clamped);
    }

    void Highlight(Vec3d hit, OnagerShotStats shot, bool clamped)
    {
        BlockPos c = new((int)System.Math.Floor(hit.X), (int)System.Math.Floor(hit.Y), (int)System.Math.Floor(hit.Z), 0);
        // Перерисовываем только при смене ячейки, радиуса или режима.
        string key = c.X + "," + c.Y + "," + c.Z + "," + shot.Radius + "," + clamped;
        if (key == lastHl) return;
        lastHl = key;
        IBlockAccessor ba = capi.World.BlockAccessor;
        // Without FortSystem only the spread circle is drawn.
        var sys = capi.ModLoader.GetModSystem<FortSystem>();
        var pos = new System.Collections.Generic.List<BlockPos>();
        var cols = new System.Collections.Generic.List<int>();
        int hitCol = clamped
            ? ColorUtil.ColorFromRgba(230, 70, 50, 70) // недостижимо — снаряд перелетит или недолетит
            : ColorUtil.ColorFromRgba(255, 200, 60, 60);
        // Сначала круг разброса по радиусу снаряда.
        int spread = (int)System.Math.Ceiling(shot.Radius);
        var bp = new BlockPos(0);
        for (int dx = -spread; dx <= spread; dx++)
            for (int dz = -spread; dz <= spread; dz++)
            {
                // Circle test on whole offsets; with Radius 2.5, spread is 3 and cells with
                // dx²+dz² ≤ 6.25 remain.
                if (dx * dx + dz * dz > shot.Radius * shot.Radius) continue;
                // Each column is scanned from 3 above to 6 below the impact cell, and marks the
                // first block with collision boxes.
                for (int dy = c.Y + 3; dy >= c.Y - 6; dy--)
                {
                    bp.Set(c.X + dx, dy, c.Z + dz);
                    Block b = ba.GetBlock(bp);
                    if (b == null || b.Id == 0 || b.CollisionBoxes == null || b.CollisionBoxes.Length == 0) continue;
                    pos.Add(bp.Copy()); cols.Add(hitCol);
                    break; // сверху вниз, первый блок с коллайдером
                }
            }
        // Потом укреплённые блоки в радиусе поражения.
        int ext = (int)System.Math.Ceiling(shot.BlockRadius) + 1;
        int preyCol = ColorUtil.ColorFromRgba(255, 30, 30, 140);
        if (sys != null)
            for (int dx = -ext; dx <= ext; dx++)
                for (int dy = -ext; dy <= ext; dy++)
                    for (int dz = -ext; dz <= ext; dz++)
                    {
                        bp.Set(c.X + dx, c.Y + dy, c.Z + dz);
                        if (FortSystem.DistTo(hit, bp) > shot.BlockRadius + 0.5) continue;
                        // Only blocks for which FortSystem returns an entry are marked.
                        if (sys.Get(capi.World, bp) == null) continue;
                        pos.Add(bp.Copy()); cols.Add(preyCol);
                    }
        capi.World.HighlightBlocks(capi.World.Player, HighlightSlot, pos, cols,
            EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);
    }

    // Точка трассы — одна неподвижная частица.
    void Dot(Vec3d p, int color, float size)
    {
        // A motionless particle with no gravity and 0.16 s life; respawned every 50 ms tick, so
        // the dots overlap into a steady trace.
        capi.World.SpawnParticles(1f, color, p, p, new Vec3f(), new Vec3f(), 0.16f, 0, size, EnumParticleModel.Quad);
    }
}
