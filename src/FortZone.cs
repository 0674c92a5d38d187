/*
 * Shared limits and checks serve both the client dialog and the server handler for fortifying a
 * box of blocks. The dialog keeps a fixed start corner and clips a drag into a box no longer than
 * MaxSide per side and no larger than MaxVolume. It then lets the player move and resize the box
 * relative to their view and highlights the blocks Fortifiable accepts. Apply sends only the two
 * corners. OnPacket on the server re-reads the held blueprint, normalizes the corners again and
 * re-checks size and distance. It then filters cells by Fortifiable and claim access before
 * passing them to MarkMany.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using OpenTK.Mathematics;
using LHCore.Ui;

namespace BraveRia;

/// <summary>Tuning for the enclosure-fortify brush.</summary>
public static class FortZone
{
    /// <summary>Side cap.</summary>
    public const int MaxSide = 32;

    /// <summary>
    /// Caps the block count of the box. A full MaxSide cube (32 × 32 × 32 = 32768) exceeds it, so
    /// the dialog trims such drags.
    /// </summary>
    public const int MaxVolume = 8192;
    public const float Range = 32f;

    /// <summary>
    /// Returns 0 for an empty hand or any non-blueprint item, which callers treat as nothing to
    /// apply.
    /// </summary>
    public static int HpOf(ItemStack? stack) => stack?.Collectible is ItemFortifyBlueprint bp ? bp.Hp : 0;

    /// <summary>Never rewrite same-level intact barriers.</summary>
    public static bool Fortifiable(IWorldAccessor world, FortSystem? sys, BlockPos pos, int hp)
    {
        var block = world.BlockAccessor.GetBlock(pos);
        // Air (Id 0), liquids and blocks with Replaceable at 6000 or above are never fortified.
        if (block == null || block.Id == 0 || block.IsLiquid() || block.Replaceable >= 6000) return false;
        if (block.BlockMaterial is EnumBlockMaterial.Liquid or EnumBlockMaterial.Lava) return false;
        // With a null sys no record is looked up, so every solid block passes.
        var m = sys?.Get(world, pos);
        return m == null || (int)m.MaxHp != hp || m.Hp < m.MaxHp;
    }

    /// <summary>
    /// Rewrites both corners so a holds the per-axis minimum and b the maximum; the dimension is
    /// taken from a.
    /// </summary>
    public static void Normalize(ref BlockPos a, ref BlockPos b)
    {
        var x0 = new BlockPos(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z), a.dimension);
        var x1 = new BlockPos(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z), a.dimension);
        a = x0; b = x1;
    }

    /// <summary>Squared distance from a point to the [lo, hi] block box (0 inside).</summary>
    public static double DistSq(Vec3d p, BlockPos lo, BlockPos hi)
    {
        // A block box spans [lo, hi + 1) in world units, hence the +1. For example, p.X = 35 with
        // lo.X 0 and hi.X 31 gives dx = 35 - 32 = 3.
        double dx = Math.Max(0, Math.Max(lo.X - p.X, p.X - (hi.X + 1)));
        double dy = Math.Max(0, Math.Max(lo.Y - p.Y, p.Y - (hi.Y + 1)));
        double dz = Math.Max(0, Math.Max(lo.Z - p.Z, p.Z - (hi.Z + 1)));
        return dx * dx + dy * dy + dz * dz;
    }

    static void Note(IServerPlayer sp, string key, params object[] a) => LHNotice.Send(sp, "lhfortzone", "lhinsignia:" + key, a);

    public static void OnPacket(FortSystem sys, IServerPlayer sp, FortZonePacket p)
    {
        try
        {
            var world = sp.Entity.World;
            // Hp comes from the item the server sees in the active slot, not from the packet,
            // which carries only corners.
            int hp = HpOf(sp.InventoryManager?.ActiveHotbarSlot?.Itemstack);
            if (hp <= 0) { Note(sp, "fortzone-nothing"); return; }

            int dim = sp.Entity.Pos.Dimension;
            var lo = new BlockPos(p.X1, p.Y1, p.Z1, dim);
            var hi = new BlockPos(p.X2, p.Y2, p.Z2, dim);
            // Corners may arrive in any order; normalizing lets the size test and loop bounds
            // assume lo <= hi.
            Normalize(ref lo, ref hi);
            int x = hi.X - lo.X + 1, y = hi.Y - lo.Y + 1, z = hi.Z - lo.Z + 1;
            // The product is taken as long so large coordinate spans cannot overflow int before
            // the comparison.
            if (x > MaxSide || y > MaxSide || z > MaxSide || (long)x * y * z > MaxVolume)
            {
                Note(sp, "fortzone-toobig", MaxSide, MaxVolume);
                return;
            }
            // Distance is measured to the nearest face of the box, so a player standing inside it
            // always passes.
            if (DistSq(sp.Entity.Pos.XYZ, lo, hi) > Range * Range)
            {
                Note(sp, "fortzone-toofar");
                return;
            }

            var cells = new List<BlockPos>();
            int claimed = 0;
            var probe = new BlockPos(dim);
            for (int px = lo.X; px <= hi.X; px++)
                for (int py = lo.Y; py <= hi.Y; py++)
                    for (int pz = lo.Z; pz <= hi.Z; pz++)
                    {
                        // One probe is reused for every cell; cells stores copies because probe
                        // keeps changing.
                        probe.Set(px, py, pz);
                        if (!Fortifiable(world, sys, probe, hp)) continue;
                        // Cells refused by land claims are counted instead of added, so the final
                        // notice can report them separately.
                        if (world.Claims != null && world.Claims.TestAccess(sp, probe, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) { claimed++; continue; }
                        cells.Add(probe.Copy());
                    }

            // The count MarkMany returns, not cells.Count, drives the sound, the audit entry and
            // the notice.
            int done = sys.MarkMany(world, cells, hp);
            if (done > 0)
            {
                // The sound plays at the box centre. For lo.X 0 and hi.X 31 that is (0 + 31 + 1) /
                // 2 = 16.
                world.PlaySoundAt(new AssetLocation("game:sounds/block/rock-hit-pickaxe"),
                    (lo.X + hi.X + 1) / 2.0, (lo.Y + hi.Y + 1) / 2.0, (lo.Z + hi.Z + 1) / 2.0, null, 0.9f, 24f, 1f);
                world.Logger.Audit("[braveria] {0} укрепил чертежом ({1}) {2} блоков в зоне {3}…{4}",
                    sp.PlayerName, hp, done, lo, hi);
            }
            // Refused claims take priority in the notice, even when some cells were marked.
            if (claimed > 0) Note(sp, "fortzone-done-claimed", done, hp, claimed);
            else if (done == 0) Note(sp, "fortzone-none");
            else Note(sp, "fortzone-done", done, hp);
        }
        catch (Exception e)
        {
            // Any failure is logged with the full exception, and the player gets no notice.
            sp.Entity.World.Logger.Warning("[braveria] укрепление зоны: {0}", e);
        }
    }
}

/// <summary>Drag-area confirm dialog.</summary>
public partial class GuiDialogFortZone : LhDialog
{
    /// <summary>
    /// Inclusive corners of the box, kept with lo &lt;= hi on every axis from the constructor on.
    /// </summary>
    BlockPos lo, hi;
    /// <summary>
    /// Set whenever the drag had to be shortened to fit the limits.
    /// </summary>
    bool clipped;

    public override string DialogCode => "braveria-fortzone";
    protected override string Title => Lang.Get("lhinsignia:fortzone-title");
    const float ViewW = 430f;
    const float KeyW = 44f;

    public static void Open(ICoreClientAPI capi, BlockPos a, BlockPos b)
    {
        // Closes any open instance first, so only one zone dialog is live at a time.
        foreach (var d in capi.Gui.OpenedGuis.ToArray())
            if (d is GuiDialogFortZone old && old.IsOpened()) old.TryClose();
        new GuiDialogFortZone(capi, a, b).TryOpen();
    }

    readonly Poke poke = new();

    /// <summary>
    /// Keeps corner a fixed and clips b toward it on each axis before normalizing.
    /// </summary>
    GuiDialogFortZone(ICoreClientAPI capi, BlockPos a, BlockPos b) : base(capi)
    {
        // Clip the relative drag on each axis.
        int Clip(int from, int to)
        {
            int d = to - from;
            // For example, a.X 0 and b.X 40 give d = 40, so the end becomes 0 + 31 and the side is
            // 32 blocks.
            if (Math.Abs(d) < FortZone.MaxSide) return to;
            clipped = true;
            return from + Math.Sign(d) * (FortZone.MaxSide - 1);
        }
        var a2 = new BlockPos(Clip(a.X, b.X), Clip(a.Y, b.Y), Clip(a.Z, b.Z), a.dimension);
        lo = a.Copy(); hi = a2;
        FortZone.Normalize(ref lo, ref hi);
        // A 32³ drag is 32768 > MaxVolume; rather than refusing at the last yard, trim Y then Z.
        while ((long)SizeX * SizeY * SizeZ > FortZone.MaxVolume && SizeY > 1) { hi.Y--; clipped = true; }
        // With MaxSide 32 the Y loop alone reaches the limit (32 × 32 × 8 = 8192), so this loop
        // only acts if Y is already down to 1.
        while ((long)SizeX * SizeY * SizeZ > FortZone.MaxVolume && SizeZ > 1) { hi.Z--; clipped = true; }
    }

    int SizeX => hi.X - lo.X + 1;
    int SizeY => hi.Y - lo.Y + 1;
    int SizeZ => hi.Z - lo.Z + 1;
    /// <summary>
    /// Only which component of a is non-zero matters; its sign is ignored.
    /// </summary>
    int SizeAlong(Vec3i a) => a.X != 0 ? SizeX : a.Y != 0 ? SizeY : SizeZ;

    protected override Vector2? FirstPos(Vector2 screen, Vector2 size) => new(24, Math.Max(10, (screen.Y - size.Y) / 2));

    /// <summary>
    /// Move and Resize fire poke after changing the box.
    /// </summary>
    protected override Gui.Widgets.Framework.Widget Body() => new Live(View, (int)ViewW, poke);

    public override void OnGuiClosed()
    {
        // Clears the highlight however the dialog closes, including after Apply.
        ItemFortifyBlueprint.ClearHighlight(capi);
        base.OnGuiClosed();
    }

    // ── Orientation ──────────────────────────────────────────────────

    // The player's side, so "Передвинуть" has a left/right/forward to refer to; it rotates every
    // frame the player looks. Y is always world-up.
    void Axes(out Vec3i fwd, out Vec3i right)
    {
        var v = capi.World.Player?.Entity?.Pos?.GetViewVector() ?? new Vec3f(0, 0, -1);
        // Snaps the view to its dominant horizontal axis, with ties going to Z. For example, v =
        // (0.2, -0.5, -0.9) gives fwd (0, 0, -1).
        fwd = Math.Abs(v.X) > Math.Abs(v.Z) ? new Vec3i(Math.Sign(v.X), 0, 0) : new Vec3i(0, 0, v.Z >= 0 ? 1 : -1);
        // Turns fwd a quarter turn about Y, so forward (0, 0, -1) gives right (1, 0, 0).
        right = new Vec3i(-fwd.Z, 0, fwd.X);
    }

    /// <param name="dRight">+1 moves the zone right.</param>
    /// <param name="dUp">+1 up.</param>
    /// <param name="dFwd">+1 forward.</param>
    void Move(int dRight, int dUp, int dFwd)
    {
        Axes(out var fwd, out var right);
        int dx = right.X * dRight + fwd.X * dFwd;     // Y is world-up
        int dz = right.Z * dRight + fwd.Z * dFwd;
        var nlo = lo.AddCopy(dx, dUp, dz);
        var nhi = hi.AddCopy(dx, dUp, dz);
        var p = capi.World.Player?.Entity;
        // A move that would leave the box out of Range is dropped without notice; with no player
        // entity the move is always taken.
        if (p == null || FortZone.DistSq(p.Pos.XYZ, nlo, nhi) <= FortZone.Range * FortZone.Range)
        { lo = nlo; hi = nhi; }
        // The press sound and poke fire even when the move was refused.
        Sfx.Press();
        poke.Fire();
    }

    /// <summary>Grow or shrink along one axis; the far end moves, the near end stays — so "up"
    /// rises rather than floating off the ground.</summary>
    void Resize(Vec3i axis, int d)
    {
        int now = SizeAlong(axis);
        int next = now + d;
        // Volume is recomputed by swapping this side's length. For example, 10 × 10 × 10 grown by
        // 1 on one axis gives 1000 / 10 × 11 = 1100. The division is exact because now divides the
        // product.
        if (next < 1 || next > FortZone.MaxSide || (long)SizeX * SizeY * SizeZ / now * next > FortZone.MaxVolume)
        { Sfx.Press(); return; }
        // A positive axis moves hi outward, a negative axis moves lo outward, and the opposite
        // face stays put.
        if (axis.X > 0) hi.X += d; else if (axis.X < 0) lo.X -= d;
        if (axis.Y > 0) hi.Y += d; else if (axis.Y < 0) lo.Y -= d;
        if (axis.Z > 0) hi.Z += d; else if (axis.Z < 0) lo.Z -= d;
        Sfx.Press();
        poke.Fire();
    }

    /// <summary>
    /// Read fresh on each call, so it follows whatever blueprint is held at that moment.
    /// </summary>
    int Hp() => FortZone.HpOf(capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack);

    /// <summary>Outlines the box and colours only what would be replaced. Returns the count.</summary>
    int Highlight(int hp)
    {
        var cells = new List<BlockPos>();
        var colors = new List<int>();
        int teal = ColorUtil.ColorFromRgba(90, 200, 110, 90);
        try
        {
            var sys = capi.ModLoader.GetModSystem<FortSystem>();
            var probe = new BlockPos(lo.dimension);
            for (int x = lo.X; x <= hi.X; x++)
                for (int y = lo.Y; y <= hi.Y; y++)
                    for (int z = lo.Z; z <= hi.Z; z++)
                    {
                        probe.Set(x, y, z);
                        // Uses the same Fortifiable test as the server but no claim check, so the
                        // count can include cells the server later refuses.
                        if (!FortZone.Fortifiable(capi.World, sys, probe, hp)) continue;
                        cells.Add(probe.Copy());
                        colors.Add(teal);
                    }
            // The second corner is hi + 1, so the outline also encloses the last row of blocks.
            capi.World.HighlightBlocks(capi.World.Player, ItemFortifyBlueprint.HlZone,
                new List<BlockPos> { lo.Copy(), hi.AddCopy(1, 1, 1) },
                [ColorUtil.ColorFromRgba(214, 170, 90, 40)],
                EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Cube, 1.0f);
            capi.World.HighlightBlocks(capi.World.Player, ItemFortifyBlueprint.HlBlocks, cells, colors,
                EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary, 1.0f);
        }
        catch (Exception e)
        {
            // Only the message is logged, and the number of cells gathered before the failure is
            // still returned.
            capi.Logger.Warning("[braveria] подсветка зоны: {0}", e.Message);
        }
        return cells.Count;
    }

    void Apply(int count)
    {
        // An empty zone sends nothing and leaves the dialog open.
        if (count == 0) { Sfx.Press(); return; }
        var ch = capi.Network.GetChannel(FortSystem.Channel);
        // The server normalizes the corners and re-checks every limit itself.
        ch.SendPacket(new FortZonePacket { X1 = lo.X, Y1 = lo.Y, Z1 = lo.Z, X2 = hi.X, Y2 = hi.Y, Z2 = hi.Z });
        Sfx.Commit();
        TryClose();
    }

    // ── Widgets ──────────────────────────────────────────────────────

    Gui.Widgets.Framework.Widget Key(string label, string hintKey, Action act, float w = KeyW, float font = 18)
        => new Plate(label, act, true, hint: Lang.Get("lhinsignia:" + hintKey), width: w, height: 32f, font: font);

    /// <summary>
    /// Puts a 120-wide caption before the widget in a row spaced by 10.
    /// </summary>
    Gui.Widgets.Framework.Widget Labeled(string key, Gui.Widgets.Framework.Widget w)
        => W.Row(10f, W.Box(120f, caption: W.Caps(Lang.Get(key))), w);

    /// <summary>Short vertical rule.</summary>
    internal static Gui.Widgets.Framework.Widget Divider()
        => new Gui.Widgets.Layout.SizedBox(2f, 68f,
            new Gui.Widgets.Basic.Container(new() { Color = Pal.A(Pal.Brass, 0.7f) }));
}
