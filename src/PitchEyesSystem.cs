/*
 * Shows a dark splatter over the local player's screen after a hit from poured pitch. A 100 ms
 * tick compares the player's watched hit counter with the last value seen; when it rises, it
 * stamps a start time and shakes the camera. Every frame the overlay draw asks K for a strength
 * from 0 to 1 and paints a tint and the splat texture at that strength.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace BraveRia
{
    // Fires only when the count goes up. The flash is timed from the client's clock, so a
    // second hit landing while one is still showing restarts it.
    public class PitchEyesSystem : ModSystem
    {
        ICoreClientAPI capi;
        /// <summary>
        /// Stays -1 until the first read, which adopts the counter as it stands, so hits from
        /// before joining don't flash.
        /// </summary>
        int seen = -1;
        double startAt = -1;
        int tex;

        public override bool ShouldLoad(EnumAppSide forSide) { return forSide == EnumAppSide.Client; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Event.RegisterGameTickListener(Tick, 100);
            LHOverlayHud.Open(api, Draw, 0.97);
        }

        void Tick(float dt)
        {
            var e = capi.World?.Player?.Entity;
            if (e == null) return;
            int n = e.WatchedAttributes.GetInt(BEPitchCauldron.EyesKey, 0);
            if (seen < 0) { seen = n; return; }
            if (n > seen) { startAt = capi.World.ElapsedMilliseconds / 1000.0; capi.World.AddCameraShake(0.15f); }
            seen = n;
        }

        // Up at once, held, fade over a few seconds.
        float K()
        {
            if (startAt < 0) return 0f;
            // For example, at 5.2 seconds the strength is 1 - 2/4 = 0.5; past 7.2 seconds the
            // flash ends and startAt resets.
            double t = capi.World.ElapsedMilliseconds / 1000.0 - startAt;
            if (t < 0.2) return (float)(t / 0.2);
            if (t < 3.2) return 1f;
            if (t < 7.2) return (float)(1.0 - (t - 3.2) / 4.0);
            startAt = -1;
            return 0f;
        }

        void Draw(float dt)
        {
            float k = K();
            if (k <= 0.001f) return;
            float w = capi.Render.FrameWidth, h = capi.Render.FrameHeight;
            LHOverlay.Init(capi);
            LHOverlay.Rect(0, 0, 40, w, h,
                ColorUtil.ToRgba((int)(150 * k), 6, 10, 16));
            // Loaded once; a failed load leaves tex at 0, and the load is tried again next frame.
            if (tex == 0) tex = capi.Render.GetOrLoadTexture(new AssetLocation("braveria", "textures/gui/pitchsplat.png"));
            if (tex != 0)
                capi.Render.Render2DTexture(tex, 0, 0, w, h, 45, new Vec4f(1, 1, 1, System.Math.Min(1f, k * 1.1f)));
        }
    }
}
