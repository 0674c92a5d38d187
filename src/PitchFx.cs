/*
 * Drives the cauldron's client-side effects: Tick runs every client tick, and OnRenderFrame draws
 * the stream and puddle mesh every frame while a pour is live. Tick reads the block's state: lit
 * spawns flames at the coals, "hot" spawns boiling at the surface, entering "tipped" calls Start
 * and leaving it records endMs. Start stores the spout origin, launch velocity, landing height and
 * flight time, which At, Vel, Span, PuddleRadius, the particle methods and Build all read. Effects
 * keep running until a grace period after the pour ends, then Dispose unregisters the renderer and
 * startMs goes back to -1.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace BraveRia
{
    /// <summary>Pitch stream effects: a glowing ribbon along the pour arc, falling drops and steam, impact spatter,
    /// a spreading ground puddle with rising steam, plus flames and boiling at the cauldron. One mesh, regenerated
    /// every frame while visible.</summary>
    public class PitchFx : IRenderer
    {
        /// <summary>
        /// Pour length in seconds to assume while the pour is still running; only the grace and
        /// puddle end times use it.
        /// </summary>
        const float StreamTime = 3f;
        /// <summary>
        /// Used only as the lifetime of the glowing ember quads that rise off the stream.
        /// </summary>
        const float EmberLife = 0.7f;
        /// <summary>
        /// Downward acceleration in blocks per second squared used by At and Vel.
        /// </summary>
        const double Gravity = 9.0;
        /// <summary>
        /// Model-space points in sixteenths of a block, turned into world positions by ToWorld for
        /// the cauldron's facing.
        /// </summary>
        static readonly Vec3d Surface = new Vec3d(8, 10.7, 7);
        static readonly Vec3d Coals = new Vec3d(8, 2.3, 7);
        /// <summary>
        /// Rings along the stream and vertices per ring; Build sizes its mesh from these.
        /// </summary>
        const int Seg = 30;
        const int Sides = 6;

        readonly ICoreClientAPI capi;
        readonly BEPitchCauldron be;
        readonly Random rnd = new Random();
        /// <summary>
        /// Keeps the renderer from being registered twice; Dispose clears it.
        /// </summary>
        bool registered;
        bool streaming;
        /// <summary>
        /// startMs of -1 means no pour effects are active; endMs of -1 means the pour has not ended
        /// yet.
        /// </summary>
        double startMs = -1;
        double endMs = -1;
        /// <summary>
        /// origin is the world spout position and v0 the launch velocity; mesh vertices are stored
        /// relative to origin.
        /// </summary>
        Vec3d origin, v0;
        double impactY, flight;
        MeshRef meshRef;
        TextureAtlasPosition hot;

        public double RenderOrder => 0.37;
        public int RenderRange => 64;

        public PitchFx(ICoreClientAPI capi, BEPitchCauldron be) { this.capi = capi; this.be = be; }
        /// <summary>
        /// Null when the block is not a BlockPitchCauldron, in which case Tick does nothing.
        /// </summary>
        BlockPitchCauldron B => be.Block as BlockPitchCauldron;
        double Now => capi.World.ElapsedMilliseconds / 1000.0;

        /// <summary>
        /// Rotates a model point about the block's vertical centre line by facing index, then
        /// scales sixteenths to blocks. Example: m = (8, 10.7, 7) with index 2 gives a = 8, b = 9,
        /// so pos + (0.5, 0.66875, 0.5625). Index 0 and any index other than 1 to 3 use the point
        /// unrotated.
        /// </summary>
        public static Vec3d ToWorld(BlockPos pos, BlockFacing side, Vec3d m)
        {
            double a, b;
            switch (side.Index) { case 1: a = 16 - m.Z; b = m.X; break; case 2: a = 16 - m.X; b = 16 - m.Z; break;
                case 3: a = m.Z; b = 16 - m.X; break; default: a = m.X; b = m.Z; break; }
            return new Vec3d(pos.X + a / 16, pos.Y + m.Y / 16, pos.Z + b / 16);
        }

        public void Tick(float dt)
        {
            var b = B;
            if (b == null) return;
            var f = b.Side;
            if (b.Lit) Flames(ToWorld(be.Pos, f, Coals));
            if (b.State == BlockPitchCauldron.Hot) Boil(ToWorld(be.Pos, f, Surface));
            // Starting is checked before stopping, so a tick does at most one of them; tipping
            // again while a previous pour is still fading restarts it with a new start time.
            if (b.State == "tipped" && !streaming) Start(b);
            if (b.State != "tipped" && streaming) {
                streaming = false;
                endMs = Now;
            }
            // Keeps running after the pour ends so the tail, puddle and steam can finish;
            // StreamParticles itself clears startMs.
            if (startMs >= 0) StreamParticles();
        }

        void Start(BlockPitchCauldron b)
        {
            streaming = true; startMs = Now; endMs = -1;
            var f = b.Side;
            origin = BlockPitchCauldron.SpoutWorld(be.Pos, f);
            v0 = BlockPitchCauldron.PourVelocity(be.PourWhere, f);
            // Lifted 0.02 above the landing height; with no Impact the block's own Y is used.
            impactY = be.Impact != null ? be.Impact.Y + 0.02 : be.Pos.Y + 0.02;
            flight = BlockPitchCauldron.FlightTime(origin, v0, impactY);
            // Falls back to the unknown texture so hot is not null once a pour has started.
            hot = capi.BlockTextureAtlas[new AssetLocation("braveria", "block/pitchcauldron/pitchhot")] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            if (!registered)
            {
                capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "braveria-pitchstream");
                registered = true;
            }
        }

        /// <summary>
        /// Ballistic position t seconds after leaving the spout. Example: with v0.Y = 0 and t = 0.5
        /// the drop is 9 × 0.25 / 2 = 1.125 blocks.
        /// </summary>
        Vec3d At(double t) => new Vec3d(origin.X + v0.X * t, origin.Y + v0.Y * t - Gravity * t * t / 2, origin.Z + v0.Z * t);
        Vec3d Vel(double t) => new Vec3d(v0.X, v0.Y - Gravity * t, v0.Z);

        /// <summary>
        /// Gives the visible stretch of the stream as flight times: head is the front, capped at
        /// landing, and tail is the last pitch to leave the spout.
        /// </summary>
        void Span(out double tail, out double head)
        {
            double age = Now - startMs;
            head = Math.Min(flight, age);
            // While pouring, dur is at least age, so tail stays 0; after the pour ends, tail
            // equals the time since it ended. Example: pour ended at 4 s, age 5 s, so tail = 1 s.
            double dur = endMs >= 0 ? endMs - startMs : Math.Max(age, 2.3f);
            tail = Math.Max(0, age - dur);
            tail = Math.Min(tail, flight);   // the tail never passes the landing point
        }

        void StreamParticles()
        {
            double age = Now - startMs;
            double tail, head;
            Span(out tail, out head);
            // True once the front of the stream has had time to reach the ground.
            bool stopped = age >= flight;
            // Example: a pour that ended at 4 s gives graceEnd 10 and cleanup after 10.5 s; while
            // still pouring it is 3 + 6 = 9, so effects stop at 9.5 s even if the cauldron stays
            // tipped.
            double graceEnd = (endMs >= 0 ? endMs - startMs : StreamTime) + 6;
            if (age > graceEnd + 0.5) { Dispose(); startMs = -1; return; }

            Vec3d impact = new Vec3d(At(flight).X, impactY, At(flight).Z);
            // falling thread
            if (head > tail + 0.02)
            {
                for (int k = 0; k < 2; k++)
                {
                    // Random flight time within the visible stretch, so drops only appear where
                    // the stream is drawn.
                    double u = tail + rnd.NextDouble() * (head - tail);
                    Vec3d p = At(u);
                    Vec3d vl = Vel(u);
                    // Drops keep 70 % of the stream's horizontal velocity and 60 % of its vertical
                    // one, plus sideways jitter.
                    Spawn(p, 0.03, new Vec3f((float)(vl.X * 0.7 + (rnd.NextDouble() - 0.5) * 0.6), (float)(vl.Y * 0.6),
                        (float)(vl.Z * 0.7 + (rnd.NextDouble() - 0.5) * 0.6)), ColorUtil.ToRgba(255, 20, 13, 9),
                        0.07f + (float)rnd.NextDouble() * 0.07f, 1.4f, 1f, EnumParticleModel.Cube, 0);
                }
                Vec3d s = At(tail + rnd.NextDouble() * (head - tail));
                // Negative gravity makes this glowing quad rise off the stream.
                Spawn(s, 0.05, new Vec3f((float)(rnd.NextDouble() - 0.5) * 0.4f, 0.4f + (float)rnd.NextDouble() * 0.5f,
                    (float)(rnd.NextDouble() - 0.5) * 0.4f), ColorUtil.ToRgba(255, 40, 120, 255),
                    0.04f, EmberLife, -0.05f, EnumParticleModel.Quad, 220);
                Smoke(At(tail + rnd.NextDouble() * (head - tail)), 0.6f, 60);
            }
            // impact: spatter, smoke, sizzle
            if (stopped && head >= flight - 0.001 && tail < flight)
            {
                for (int k = 0; k < 4; k++)
                    Spawn(impact, 0.08, new Vec3f((float)(rnd.NextDouble() - 0.5) * 2.4f, 0.8f + (float)rnd.NextDouble() * 1.2f,
                        (float)(rnd.NextDouble() - 0.5) * 2.4f), ColorUtil.ToRgba(255, 22, 14, 10),
                        0.05f + (float)rnd.NextDouble() * 0.06f, 1f, 1f, EnumParticleModel.Cube, 0);
                Smoke(impact.AddCopy(0, 0.1, 0), 0.9f, 140);
                // About a 15 % chance per tick, so the sizzle repeats irregularly rather than
                // every tick.
                if (rnd.NextDouble() < 0.15) capi.World.PlaySoundAt(new AssetLocation("game", "sounds/sizzle"),
                    impact.X, impact.Y, impact.Z, null, true, 16, 0.6f);
            }
            // puddle: steam rising off the spreading pitch
            if (stopped && age < graceEnd)
            {
                double pr = PuddleRadius(age);
                for (int k = 0; k < 2; k++)
                {
                    // The square root spreads points evenly over the disc's area instead of
                    // bunching them at the centre.
                    double a = rnd.NextDouble() * Math.PI * 2, rr = Math.Sqrt(rnd.NextDouble()) * pr;
                    Vec3d p = new Vec3d(impact.X + Math.Cos(a) * rr, impact.Y + 0.05, impact.Z + Math.Sin(a) * rr);
                    int g = 90 + rnd.Next(110);
                    Spawn(p, 0.02, new Vec3f((float)(rnd.NextDouble() - 0.5) * 0.15f, 0.5f + (float)rnd.NextDouble() * 0.6f,
                        (float)(rnd.NextDouble() - 0.5) * 0.15f), ColorUtil.ToRgba(230, 30, g, 255),
                        0.18f + (float)rnd.NextDouble() * 0.2f, 0.45f + (float)rnd.NextDouble() * 0.35f, -0.08f, EnumParticleModel.Quad, 255,
                        EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.4f));
                }
                if (rnd.NextDouble() < 0.6) Smoke(new Vec3d(impact.X, impact.Y + 0.4, impact.Z), 0.7f, 100);
            }
        }

        double PuddleRadius(double age)
        {
            // Zero until the stream first lands.
            double since = age - flight;
            if (since < 0) return 0;
            double end = (endMs >= 0 ? endMs - startMs : StreamTime) + 6;
            // Grows linearly to 0.48 blocks over the first second after landing.
            double growT = Math.Min(1, since / 1.0) * 0.48;
            // Over the last 2 s before the end time the radius shrinks to 35 %. Example: pour
            // ended at 4 s, so end = 10; at age 9 front = 0.5 and radius = 0.48 × 0.675 = 0.324;
            // from age 10 it stays at 0.168.
            double front = Math.Min(1, Math.Max(0, (end - age) / 2.0));
            return growT * (0.35 + 0.65 * front);
        }

        void Spawn(Vec3d p, double spread, Vec3f vel, int color, float size, float life, float gravity,
            EnumParticleModel model, int glow, EvolvingNatFloat? sizeEvolve = null)
        {
            // One particle placed at random within ±spread of p on each axis, all with the same
            // velocity.
            var props = new SimpleParticleProperties(1, 1, color,
                new Vec3d(p.X - spread, p.Y - spread, p.Z - spread), new Vec3d(p.X + spread, p.Y + spread, p.Z + spread),
                vel, vel, life, gravity, size, size, model);
            // The glow value goes straight into the particle's vertex flags.
            props.VertexFlags = glow;
            if (sizeEvolve != null) props.SizeEvolve = sizeEvolve;
            props.WithTerrainCollision = true;
            capi.World.SpawnParticles(props);
        }

        void Smoke(Vec3d p, float size, int alpha)
        {
            var props = new SimpleParticleProperties(1, 1, ColorUtil.ToRgba(alpha, 52, 46, 42),
                new Vec3d(p.X - 0.1, p.Y, p.Z - 0.1), new Vec3d(p.X + 0.1, p.Y + 0.05, p.Z + 0.1),
                new Vec3f(-0.08f, 0.25f, -0.08f), new Vec3f(0.08f, 0.5f, 0.08f), 2.6f, -0.02f, size * 0.6f, size, EnumParticleModel.Quad);
            props.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.4f);
            props.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -alpha / 2.6f);
            capi.World.SpawnParticles(props);
        }

        void Boil(Vec3d s)
        {
            // About one bubble every three ticks, within 0.25 blocks of the surface centre.
            if (rnd.NextDouble() < 0.35)
            {
                double a = rnd.NextDouble() * Math.PI * 2, rr = Math.Sqrt(rnd.NextDouble()) * 0.25;
                Vec3d p = new Vec3d(s.X + Math.Cos(a) * rr, s.Y + 0.01, s.Z + Math.Sin(a) * rr);
                Spawn(p, 0, new Vec3f(0, 0.03f, 0), ColorUtil.ToRgba(255, 28, 18, 12), 0.05f, 0.45f, 0, EnumParticleModel.Cube, 40,
                    EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.18f));
            }
            if (rnd.NextDouble() < 0.25) Smoke(s.AddCopy(0, 0.1, 0), 0.45f, 70);
        }

        void Flames(Vec3d c)
        {
            // Two flame quads per tick within 0.14 blocks of the coals; their size shrinks over
            // their life.
            for (int k = 0; k < 2; k++)
            {
                double a = rnd.NextDouble() * Math.PI * 2, rr = Math.Sqrt(rnd.NextDouble()) * 0.14;
                int g = 90 + rnd.Next(120);
                Spawn(new Vec3d(c.X + Math.Cos(a) * rr, c.Y, c.Z + Math.Sin(a) * rr), 0,
                    new Vec3f(0, 0.35f + (float)rnd.NextDouble() * 0.3f, 0), ColorUtil.ToRgba(220, 30, g, 255),
                    0.12f + (float)rnd.NextDouble() * 0.1f, 0.3f, -0.05f, EnumParticleModel.Quad, 255,
                    EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.35f));
            }
            // An occasional spark, about 8 % of ticks, thrown upward with sideways scatter.
            if (rnd.NextDouble() < 0.08) Spawn(c, 0.1, new Vec3f((float)(rnd.NextDouble() - 0.5) * 0.6f, 0.8f, (float)(rnd.NextDouble() - 0.5) * 0.6f),
                ColorUtil.ToRgba(255, 40, 140, 255), 0.03f, 0.9f, 0.3f, EnumParticleModel.Quad, 255);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (startMs < 0 || hot == null) return;
            double age = Now - startMs;
            double tail, head;
            Span(out tail, out head);
            double puddleR = PuddleRadius(age);
            // Skips drawing when neither the stream nor the puddle is large enough to see.
            if (head <= tail + 0.005 && puddleR <= 0.005) return;

            var mesh = Build(tail, head, age, puddleR);
            if (mesh == null || mesh.VerticesCount == 0) return;
            // The mesh changes every frame, so the previous upload is deleted before the new one
            // replaces it.
            if (meshRef != null) { capi.Render.DeleteMesh(meshRef); meshRef = null; }
            meshRef = capi.Render.UploadMesh(mesh);

            var r = capi.Render;
            var cam = capi.World.Player.Entity.CameraPos;
            r.GlDisableCullFace();   // the tube and puddle are seen from both sides
            // Lighting is sampled at the cauldron's block position.
            var prog = r.PreparedStandardShader(be.Pos.X, be.Pos.Y, be.Pos.Z);
            prog.Tex2D = hot.atlasTextureId;
            // Vertices are relative to origin, so translating by origin minus camera places them
            // in the world with small float values.
            prog.ModelMatrix = new Matrixf().Identity()
                .Translate(origin.X - cam.X, origin.Y - cam.Y, origin.Z - cam.Z).Values;
            prog.ViewMatrix = r.CameraMatrixOriginf;
            prog.ProjectionMatrix = r.CurrentProjectionMatrix;
            prog.ExtraGlow = 30;
            r.RenderMesh(meshRef);
            prog.Stop();
            r.GlEnableCullFace();
        }

        MeshData Build(double tail, double head, double age, double puddleR)
        {
            // Tube needs (Sides+1) × (Seg+1) = 217 vertices and 1080 indices; the extra 32
            // vertices and 48 indices cover the puddle's 18 vertices and 48 indices.
            var mesh = new MeshData((Sides + 1) * (Seg + 1) + 32, Seg * Sides * 6 + 48);
            float du = hot.x2 - hot.x1, dv = hot.y2 - hot.y1;
            // -1 sets every colour channel to full, so the texture is not tinted.
            int color = -1;

            if (head > tail + 0.005)
            {
                double launchSpeed = v0.Length();
                for (int i = 0; i <= Seg; i++)
                {
                    double t = tail + (head - tail) * i / Seg;
                    Vec3d p = At(t);
                    Vec3d vv = Vel(t);
                    double spd = Math.Max(0.1, vv.Length());
                    // thinner where the stream runs faster
                    double rad = 0.045 * Math.Sqrt(launchSpeed / spd) + 0.012 * Math.Sin(age * 13 + t * 40);
                    // Tapers the front over its last 0.04 s down to 60 %.
                    if (t > head - 0.04) rad *= 0.6 + 0.4 * (head - t) / 0.04;
                    // Tapers the back end only once it has left the spout.
                    if (tail > 0 && t < tail + 0.04) rad *= 0.5 + 0.5 * (t - tail) / 0.04;
                    Vec3d f = new Vec3d(vv.X / spd, vv.Y / spd, vv.Z / spd);
                    Vec3d n1 = new Vec3d(-f.Z, 0, f.X);
                    double nl = n1.Length();
                    // A straight-down stream has no horizontal perpendicular, so the X axis is
                    // used instead.
                    n1 = nl < 1e-4 ? new Vec3d(1, 0, 0) : new Vec3d(n1.X / nl, 0, n1.Z / nl);
                    // Cross product of n1 and f, giving the ring's second axis.
                    Vec3d n2 = new Vec3d(n1.Y * f.Z - n1.Z * f.Y, n1.Z * f.X - n1.X * f.Z, n1.X * f.Y - n1.Y * f.X);
                    double drift = 0.012 * Math.Sin(age * 9 + t * 25);   // sinuous drift, tiny and coherent
                    double drive = t * 2.2 - age * 1.6;                // texture scrolls along the stream
                    // Keeps only the fractional part, so V stays in 0 to 1 as the texture scrolls.
                    float vTex = (float)(drive - Math.Floor(drive));
                    // Sides + 1 vertices per ring; the last repeats the first position with U at
                    // the far edge so the seam maps cleanly.
                    for (int k = 0; k <= Sides; k++)
                    {
                        double ang = 2 * Math.PI * k / Sides;
                        double ox = (Math.Cos(ang) * n1.X + Math.Sin(ang) * n2.X) * rad + n1.X * drift;
                        double oy = (Math.Cos(ang) * n1.Y + Math.Sin(ang) * n2.Y) * rad;
                        double oz = (Math.Cos(ang) * n1.Z + Math.Sin(ang) * n2.Z) * rad + n1.Z * drift;
                        mesh.AddWithFlagsVertex((float)(p.X - origin.X + ox), (float)(p.Y - origin.Y + oy), (float)(p.Z - origin.Z + oz),
                            hot.x1 + du * k / Sides, hot.y1 + dv * vTex, color, 110);
                    }
                }
                for (int i = 0; i < Seg; i++)
                    for (int k = 0; k < Sides; k++)
                    {
                        // a and b are neighbours on one ring and c and d the same two on the next,
                        // giving two triangles per quad.
                        int a = i * (Sides + 1) + k, b = a + 1, c = a + Sides + 1, d = c + 1;
                        mesh.AddIndices(a, c, d, a, d, b);
                    }
            }

            if (puddleR > 0.005)
            {
                Vec3d cpt = At(flight);
                float cx = (float)(cpt.X - origin.X), cy = (float)(impactY - origin.Y), cz = (float)(cpt.Z - origin.Z);
                int start = mesh.VerticesCount;
                // Starts at 150 and drops 25 per second after landing, never below 20; example: 2
                // s after landing it is 100.
                int puddleGlow = (int)Math.Max(20, 150 - 25 * Math.Max(0, age - flight));
                mesh.AddWithFlagsVertex(cx, cy, cz, hot.x1 + du * 0.5f, hot.y1 + dv * 0.5f, color, puddleGlow);
                // 17 rim vertices; the last repeats the first angle to close the fan.
                for (int k = 0; k <= 16; k++)
                {
                    double ang = 2 * Math.PI * k / 16;
                    // Wobble keeps the rim between 0.7 and 1.0 times puddleR.
                    double r = puddleR * (0.85 + 0.15 * Math.Sin(ang * 3 + 1.3) * Math.Cos(ang * 2));
                    mesh.AddWithFlagsVertex(cx + (float)(Math.Cos(ang) * r), cy, cz + (float)(Math.Sin(ang) * r),
                        hot.x1 + du * (0.5f + 0.5f * (float)Math.Cos(ang)), hot.y1 + dv * (0.5f + 0.5f * (float)Math.Sin(ang)), color, puddleGlow);
                }
                // Fan triangles from the centre vertex to each pair of neighbouring rim vertices.
                for (int k = 0; k < 16; k++)
                {
                    mesh.AddIndex(start);
                    mesh.AddIndex(start + 1 + k);
                    mesh.AddIndex(start + 2 + k);
                }
            }
            return mesh;
        }

        public void Dispose()
        {
            // Can be called repeatedly; the null check and the registered flag make later calls do
            // nothing.
            if (meshRef != null) { capi.Render.DeleteMesh(meshRef); meshRef = null; }
            if (registered) { capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque); registered = false; }
        }
    }
}
