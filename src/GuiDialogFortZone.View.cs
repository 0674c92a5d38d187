/*
 * The body of the zone dialog: the box size, the blueprint HP and how many blocks it would fortify,
 * a note when the drag was clipped, keys to move the box relative to the player's view and to
 * resize it along each world axis, and Apply. Live rebuilds this after every Move and Resize, and
 * each rebuild refreshes the highlight through Highlight.
 */
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using LHCore.Ui;

namespace BraveRia;

public partial class GuiDialogFortZone
{
    Gui.Widgets.Framework.Widget View()
    {
        int hp = Hp();
        int count = Highlight(hp);
        // Resize keys use the positive axes, so growing moves the far (+) face and "up" rises.
        Gui.Widgets.Framework.Widget Pair(string axis, Vec3i a)
            => W.Col(4f, Key(axis + "+", "fortzone-grow-" + axis.ToLowerInvariant(), () => Resize(a, 1)),
                Key(axis + "-", "fortzone-shrink-" + axis.ToLowerInvariant(), () => Resize(a, -1)));

        return W.Col(8f,
            Labeled("lhinsignia:fortzone-size", W.Text(SizeX + " × " + SizeY + " × " + SizeZ)),
            Labeled("lhinsignia:fortzone-hp", W.Text(hp > 0 ? hp.ToString() : Lang.Get("lhinsignia:fortzone-nohp"))),
            Labeled("lhinsignia:fortzone-count", W.Text(count.ToString())),
            clipped ? W.Text(Lang.Get("lhinsignia:fortzone-clipped", FortZone.MaxSide, FortZone.MaxVolume)) : null,
            Labeled("lhinsignia:fortzone-move", W.Row(4f,
                Key("←", "fortzone-left", () => Move(-1, 0, 0)),
                W.Col(4f, Key("↑", "fortzone-forward", () => Move(0, 0, 1)), Key("↓", "fortzone-back", () => Move(0, 0, -1))),
                Key("→", "fortzone-right", () => Move(1, 0, 0)),
                Divider(),
                W.Col(4f, Key("▲", "fortzone-up", () => Move(0, 1, 0)), Key("▼", "fortzone-down", () => Move(0, -1, 0))))),
            Labeled("lhinsignia:fortzone-resize", W.Row(4f,
                Pair("X", new Vec3i(1, 0, 0)), Divider(),
                Pair("Y", new Vec3i(0, 1, 0)), Divider(),
                Pair("Z", new Vec3i(0, 0, 1)))),
            new Plate(Lang.Get("lhinsignia:fortzone-apply"), () => Apply(count), hp > 0 && count > 0,
                hint: Lang.Get("lhinsignia:fortzone-apply-hint", count, hp), width: ViewW, height: 40f, font: 20f));
    }
}
