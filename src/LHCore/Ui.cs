/*
 * LHCore.Ui: the dialog base and the small widget set dialogs are built from. LhDialog builds its
 * body when opened; Describe walks the tree for text and buttons, Press clicks a button by label.
 * A Live widget rebuilds its child whenever its Poke fires, and again right before describing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LHCore.Ui
{
    /// <summary>
    /// Subclasses give the body and may override Title and FirstPos. The widget tree is built anew
    /// on every open and kept until the next one; Describe and Press read it only while the dialog
    /// is open.
    /// </summary>
    public abstract class LhDialog : GuiDialog
    {
        Widget body;

        /// <summary>Top-left corner chosen when the dialog last opened.</summary>
        public Vector2 Pos { get; private set; }

        /// <summary>
        /// Sfx holds one static API: the dialog constructed last sets it, and sounds stay silent
        /// until some dialog has been constructed.
        /// </summary>
        protected LhDialog(ICoreClientAPI capi) : base(capi)
        {
            Sfx.Capi = capi;
        }

        protected virtual string Title => DialogCode;

        /// <summary>Where to open; null centres the dialog.</summary>
        protected virtual Vector2? FirstPos(Vector2 screen, Vector2 size) => null;

        protected abstract Widget Body();

        /// <summary>
        /// The body must exist before placing, since its size feeds both FirstPos and the centring.
        /// Example: a 1920×1080 frame and a 400×300 body with no FirstPos override give Pos (760,
        /// 390); without a renderer the frame counts as 0×0, giving (-200, -150).
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            body = Body();
            var screen = new Vector2(capi.Render?.FrameWidth ?? 0, capi.Render?.FrameHeight ?? 0);
            var size = new Vector2(body?.Width ?? 0, body?.Height ?? 0);
            Pos = FirstPos(screen, size) ?? new Vector2((screen.X - size.X) / 2, (screen.Y - size.Y) / 2);
        }

        /// <summary>
        /// The title comes first even when the dialog is closed. Widgets add lines in depth-first
        /// order; because Walk reads a node's children only after handing out the node, a Live
        /// widget rebuilds in its Describe call before its new child is walked.
        /// </summary>
        public override string[] Describe()
        {
            var lines = new List<string> { Title };
            if (IsOpened() && body != null)
                foreach (var w in body.Walk()) w.Describe(lines);
            return lines.ToArray();
        }

        /// <summary>
        /// The first enabled Plate in walk order with exactly this label is pressed, so a disabled
        /// plate does not hide a later enabled one with the same label. Nothing is rebuilt here, so
        /// a Live child is as last built; a Plate with no action still counts as pressed.
        /// </summary>
        public override bool Press(string label)
        {
            if (!IsOpened() || body == null) return false;
            var p = body.Walk().OfType<Plate>().FirstOrDefault(x => x.Enabled && x.Label == label);
            if (p == null) return false;
            p.Action?.Invoke();
            return true;
        }
    }

    public sealed class Poke
    {
        public event Action Fired;
        public void Fire() => Fired?.Invoke();
    }

    public sealed class Live : Widget
    {
        readonly Func<Widget> builder;
        readonly int width;
        Widget child;

        /// <summary>
        /// Builds once at once so Children and Height hold before any Fire; with a null poke the
        /// child is rebuilt only when described.
        /// </summary>
        public Live(Func<Widget> builder, int width, Poke poke)
        {
            this.builder = builder;
            this.width = width;
            if (poke != null) poke.Fired += Rebuild;
            Rebuild();
        }

        public void Rebuild() => child = builder();

        public override IEnumerable<Widget> Children => child == null ? [] : [child];
        public override float Width => width;
        /// <summary>
        /// Width stays as given whatever the child's size; height follows the child.
        /// </summary>
        public override float Height => child?.Height ?? 0f;
        public override void Describe(List<string> lines) => Rebuild();
    }

    /// <summary>A button.</summary>
    public sealed class Plate : Widget
    {
        public string Label { get; }
        public Action Action { get; }
        public bool Enabled { get; }
        public string Hint { get; }
        public float Font { get; }
        readonly float width, height;

        public Plate(string label, Action action, bool enabled, string hint = null, float width = 120f, float height = 32f, float font = 18f)
        {
            Label = label;
            Action = action;
            Enabled = enabled;
            Hint = hint;
            Font = font;
            this.width = width;
            this.height = height;
        }

        public override float Width => width;
        public override float Height => height;

        /// <summary>
        /// Example: label Fire, disabled, hint "needs shot" gives "[Fire] (disabled) needs shot".
        /// </summary>
        public override void Describe(List<string> lines)
            => lines.Add("[" + Label + "]" + (Enabled ? "" : " (disabled)") + (string.IsNullOrEmpty(Hint) ? "" : " " + Hint));
    }

    /// <summary>Builders for the plain widgets.</summary>
    public static class W
    {
        public static Widget Row(float gap, params Widget[] children) => new Flex(true, gap, children);
        public static Widget Col(float gap, params Widget[] children) => new Flex(false, gap, children);
        public static Widget Box(float width, Widget caption = null) => new Boxed(width, caption);
        /// <summary>A small caption.</summary>
        public static Widget Caps(string text) => new Label(text, 16f);
        public static Widget Text(string text) => new Label(text, 20f);

        sealed class Flex : Widget
        {
            readonly bool row;
            readonly float gap;
            readonly Widget[] kids;

            public Flex(bool row, float gap, Widget[] children)
            {
                this.row = row;
                this.gap = gap;
                // A null array or null entries are dropped, so sizes and walks see only real
                // children.
                kids = (children ?? []).Where(c => c != null).ToArray();
            }

            public override IEnumerable<Widget> Children => kids;
            public override float Width => row ? Along(k => k.Width) : Across(k => k.Width);
            public override float Height => row ? Across(k => k.Height) : Along(k => k.Height);
            /// <summary>
            /// Sizes along the main axis add up with one gap between neighbours: widths 50, 60 and
            /// 70 with gap 10 give 200; no children give 0.
            /// </summary>
            float Along(Func<Widget, float> f) => kids.Sum(f) + gap * Math.Max(0, kids.Length - 1);
            /// <summary>
            /// Across the axis the largest child wins, 0 when empty.
            /// </summary>
            float Across(Func<Widget, float> f) => kids.Select(f).DefaultIfEmpty(0f).Max();
        }

        sealed class Boxed : Widget
        {
            readonly float width;
            readonly Widget caption;

            public Boxed(float width, Widget caption)
            {
                this.width = width;
                this.caption = caption;
            }

            public override IEnumerable<Widget> Children => caption == null ? [] : [caption];
            public override float Width => width;
            /// <summary>
            /// Without a caption the box is 0 high, whatever its width.
            /// </summary>
            public override float Height => caption?.Height ?? 0f;
        }

        sealed class Label : Widget
        {
            readonly string text;
            readonly float size;

            public Label(string text, float size)
            {
                this.text = text ?? "";
                this.size = size;
            }

            /// <summary>
            /// A rough estimate of half the font size per character: "Load" at size 20 gives 40.
            /// </summary>
            public override float Width => text.Length * size * 0.5f;
            public override float Height => size;
            public override void Describe(List<string> lines) => lines.Add(text);
        }
    }

    /// <summary>Colours as ints with alpha in the top byte, then red, green, blue.</summary>
    public static class Pal
    {
        public const int Brass = unchecked((int)0xFFC8A050);

        /// <summary>
        /// Keeps the low 24 bits and puts a rounded, clamped alpha in the top byte: alpha 0.5 gives
        /// 128, 2 gives 255, -1 gives 0.
        /// </summary>
        public static int A(int color, float alpha)
            => (color & 0x00FFFFFF) | ((int)(Math.Clamp(alpha, 0f, 1f) * 255f + 0.5f) << 24);
    }

    /// <summary>UI sounds, played at the local player.</summary>
    public static class Sfx
    {
        internal static ICoreClientAPI Capi;

        public static void Press() => Play("sounds/menubutton_press");
        public static void Commit() => Play("sounds/effect/latch");

        /// <summary>
        /// Plays nothing while no API is set or the player has no entity; otherwise plays at the
        /// player's position without pitch randomisation, within range 16 at volume 1.
        /// </summary>
        static void Play(string path)
        {
            var e = Capi?.World?.Player?.Entity;
            if (e == null) return;
            Capi.World.PlaySoundAt(new AssetLocation("game", path), e.Pos.X, e.Pos.Y, e.Pos.Z, null, false, 16, 1f);
        }
    }
}
