/*
 * The widget tree. Widgets draw nothing here: each one knows its children, a rough size, and the
 * text lines it adds when a dialog describes itself.
 */
using System;
using System.Collections.Generic;

namespace Gui.Widgets.Framework
{
    public abstract class Widget
    {
        public virtual IEnumerable<Widget> Children => Array.Empty<Widget>();
        public virtual float Width => 0f;
        public virtual float Height => 0f;

        /// <summary>Adds this widget's own lines (not its children's).</summary>
        public virtual void Describe(List<string> lines) { }

        /// <summary>This widget, then its subtree depth-first. Lazy: a node's children are read
        /// only after the node itself has been handled.</summary>
        public IEnumerable<Widget> Walk()
        {
            yield return this;
            foreach (var c in Children)
                foreach (var d in c.Walk())
                    yield return d;
        }
    }
}

namespace Gui.Widgets.Layout
{
    using Gui.Widgets.Framework;

    public class SizedBox : Widget
    {
        readonly float w, h;
        readonly Widget child;

        public SizedBox(float w, float h, Widget child)
        {
            this.w = w;
            this.h = h;
            this.child = child;
        }

        public override IEnumerable<Widget> Children => child == null ? [] : [child];
        public override float Width => w;
        public override float Height => h;
    }
}

namespace Gui.Widgets.Basic
{
    using Gui.Widgets.Framework;

    public class ContainerStyle
    {
        public int Color { get; set; }
    }

    /// <summary>A plain filled area that takes the size of its parent.</summary>
    public class Container : Widget
    {
        public ContainerStyle Style { get; }

        public Container(ContainerStyle style)
        {
            Style = style ?? new ContainerStyle();
        }
    }
}
