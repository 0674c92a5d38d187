/*
 * LHCore basics: guarded tick callbacks, in-game notices, and a full-screen overlay hook.
 * LHOverlayHud and LHOverlay sit in the global namespace because their callers import no LHCore
 * namespace.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LHCore
{
    public static class LHTicks
    {
        /// <summary>Wraps a tick so it never throws; the first failure is written once to stderr.</summary>
        public static Action<float> W(string name, Action<float> fn)
        {
            bool told = false;
            return dt =>
            {
                try { fn(dt); }
                catch (Exception e)
                {
                    if (told) return;
                    told = true;
                    try { Console.Error.WriteLine("[lhcore] tick " + name + ": " + e); } catch (Exception) { }
                }
            };
        }
    }
}

namespace LHCore.Ui
{
    public static class LHNotice
    {
        /// <summary>Sends a translated error line to one player, in that player's language.</summary>
        public static void Send(IServerPlayer sp, string code, string langKey, params object[] args)
        {
            if (sp == null) return;
            sp.SendIngameError(code, Lang.GetL(sp.LanguageCode, langKey, args));
        }

        public static void Show(ICoreClientAPI capi, string code, string text) => capi?.TriggerIngameError(null, code, text);
    }
}

public static class LHOverlayHud
{
    /// <summary>Calls draw every frame in the screen-space (ortho) stage.</summary>
    public static IRenderer Open(ICoreClientAPI capi, Action<float> draw, double order)
    {
        var r = new Hud(draw, order);
        capi.Event.RegisterRenderer(r, EnumRenderStage.Ortho, "lhoverlay");
        return r;
    }

    sealed class Hud : IRenderer
    {
        readonly Action<float> draw;

        public Hud(Action<float> draw, double order)
        {
            this.draw = draw;
            RenderOrder = order;
        }

        public double RenderOrder { get; }
        public int RenderRange => 0;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => draw(deltaTime);
        public void Dispose() { }
    }
}

public static class LHOverlay
{
    static ICoreClientAPI capi;

    public static void Init(ICoreClientAPI api)
    {
        capi = api;
        LHCore.Ui.Sfx.Capi = api;
    }

    public static void Rect(float x, float y, float z, float w, float h, int color) => capi?.Render.RenderRectangle(x, y, z, w, h, color);
}
