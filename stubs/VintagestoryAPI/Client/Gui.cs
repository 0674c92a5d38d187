// Stand-in of the engine's API (not the real engine): the dialog base and the list of open dialogs,
// written from what src/ calls. Describe/Press let the host read and click a dialog without drawing.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        bool opened;

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public abstract string DialogCode { get; }

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual bool IsOpened() => opened;

        public virtual void OnGuiOpened() { }

        public virtual void OnGuiClosed() { }

        /// <summary>Text lines of what the dialog shows, for the host.</summary>
        public virtual string[] Describe() => new string[0];

        /// <summary>Clicks the button with this label; false if there is none.</summary>
        public virtual bool Press(string label) => false;
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
    }

    public class GuiAPI : IGuiAPI
    {
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
    }
}
