/*
 * Moves a wheeled entity behind the agent that tows it, one tick at a time. Grab stores the
 * tower's entity id in a watched attribute and applies a walkspeed modifier to the tower. Release
 * removes both, and Tick calls it on its own when the tower dies, disappears or strays too far.
 * Each Tick first turns the yaw toward the tower by a capped step, then slides the entity along
 * its forward axis toward the hitch point. GroundAt picks the new height, and Fits rejects any yaw
 * or position where the footprint meets a solid block. RollFrame turns the distance travelled into
 * a wheel animation frame.
 */
using System;
using LHCore;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BraveRia
{
    /// <summary>
    /// Towing for a wheeled siege entity. Yaw and forward travel follow the towing agent, but stop at solid blocks.
    /// </summary>
    public class SiegeCart
    {
        public const string TowStat = "lhonagertow";
        public const int RollFrames = 30;
        private readonly Entity e;
        private readonly string kTower;
        private readonly float yawOffDeg;
        /// <summary>
        /// Points given as (along forward, sideways) offsets from the entity position, each tested
        /// by Fits.
        /// </summary>
        private readonly (double, double)[] footprint;
        /// <summary>
        /// NaN means RollFrame has no previous position yet.
        /// </summary>
        private double lastX = double.NaN;
        private double lastZ;
        private float rollFrame;
        private float creakAcc;
        /// <summary>
        /// Time of the last blocked warning, which limits that warning to one per 3000 ms.
        /// </summary>
        private long blockedMsgMs;

        public CartProps P;
        public Action<IServerPlayer, string> Err;
        public Action<string, float, float, float> SoundP;
        public Action<float> OnYaw;

        public SiegeCart(Entity e, string kTower, CartProps p, float yawOffsetDeg, (double, double)[] footprint)
        {
            this.e = e;
            this.kTower = kTower;
            P = p ?? new CartProps();
            yawOffDeg = yawOffsetDeg;
            this.footprint = footprint;
        }

        /// <summary>
        /// Zero when the attribute is absent, which Towed reads as not towed.
        /// </summary>
        public long TowerId => e.WatchedAttributes.GetLong(kTower);
        public bool Towed => TowerId != 0;
        private IWorldAccessor World => e.World;

        public Vec3d Fwd(float yaw)
        {
            Vec3d f = OnagerBallistics.Forward(yaw, yawOffDeg);
            // Y is dropped and the rest renormalized, so every check stays horizontal.
            return new Vec3d(f.X, 0, f.Z).Normalize();
        }

        public Vec3d Hitch()
        {
            Vec3d f = Fwd(e.Pos.Yaw);
            return new Vec3d(e.Pos.X - f.X * P.TowHitch, e.Pos.Y, e.Pos.Z - f.Z * P.TowHitch);
        }

        public bool Grab(EntityAgent by, IServerPlayer sp)
        {
            if (Towed) { Err?.Invoke(sp, "siege-tow-busy"); return false; }
            if (Hitch().SquareDistanceTo(by.Pos.XYZ) > P.TowGrab * P.TowGrab) { Err?.Invoke(sp, "siege-tow-far"); return false; }
            e.WatchedAttributes.SetLong(kTower, by.EntityId);
            by.Stats.Set("walkspeed", TowStat, -P.TowSlow);
            // Zeroed so the first blocked warning of a new tow shows at once.
            blockedMsgMs = 0;
            SoundP?.Invoke("game:sounds/effect/woodswitch", 1, 12, 0.8f);
            return true;
        }

        public void Release(string why)
        {
            long id = TowerId;
            if (id == 0) return;
            e.WatchedAttributes.RemoveAttribute(kTower);
            if (World.GetEntityById(id) is EntityAgent a) a.Stats.Remove("walkspeed", TowStat);
            // A null reason releases silently; Tick passes null when the tower is gone or dead.
            if (why != null) Err?.Invoke((World.GetEntityById(id) as EntityPlayer)?.Player as IServerPlayer, why);
        }

        public static void ClearStat(EntityAgent a)
        {
            // Any failure while removing the modifier is ignored.
            try { a?.Stats.Remove("walkspeed", TowStat); }
            catch { }
        }

        public void Tick(float dt)
        {
            if (!(World.GetEntityById(TowerId) is EntityAgent t) || !t.Alive) { Release(null); return; }
            EntityPos p = e.Pos;
            Vec3d tp = t.Pos.XYZ, hitch = Hitch();
            // The tow breaks when the horizontal distance exceeds TowBreak or the height
            // difference exceeds 4.
            if (Math.Sqrt((tp.X - hitch.X) * (tp.X - hitch.X) + (tp.Z - hitch.Z) * (tp.Z - hitch.Z)) > P.TowBreak || Math.Abs(tp.Y - p.Y) > 4) { Release("siege-tow-lost"); return; }

            double dx = p.X - tp.X, dz = p.Z - tp.Z;
            // Turning waits until the tower is more than 0.5 away horizontally (0.25 squared), so
            // the target yaw never comes from a near-zero offset.
            if (dx * dx + dz * dz > 0.25)
            {
                float want = GameMath.Mod(OnagerBallistics.YawToward(dx, dz, yawOffDeg), GameMath.TWOPI), diff = GameMath.AngleRadDistance(p.Yaw, want);
                // Example: 100 degrees per second at dt 0.05 allows 5 degrees, about 0.087
                // radians, this tick.
                float step = P.TowTurnDegPerSec * GameMath.DEG2RAD * dt;
                if (Math.Abs(diff) > 0.002f)
                {
                    float yaw = GameMath.Mod(p.Yaw + GameMath.Clamp(diff, -step, step), GameMath.TWOPI);
                    // If the footprint would hit a block at the new yaw, the old yaw is kept.
                    if (Fits(p.X, p.Y, p.Z, yaw))
                    {
                        p.Yaw = yaw;
                        OnYaw?.Invoke(yaw);
                    }
                }
            }

            Vec3d f = Fwd(p.Yaw);
            // Recomputed because the turn above may have moved the hitch.
            hitch = Hitch();
            // Signed slack: how far the tower is ahead of (positive) or behind (negative) the
            // hitch along forward.
            double spare = (tp.X - hitch.X) * f.X + (tp.Z - hitch.Z) * f.Z;
            if (Math.Abs(spare) <= 0.35) return;
            // Within 0.35 nothing moves; beyond that, the step is the excess capped by speed.
            // Example: slack 1.0, TowSpeed 1.75, dt 0.05 gives min(0.65, 0.0875) = 0.0875 forward.
            spare = Math.Sign(spare) * Math.Min(Math.Abs(spare) - 0.35, P.TowSpeed * dt);
            double nx = p.X + f.X * spare, nz = p.Z + f.Z * spare;
            double? g = GroundAt(nx, p.Y, nz);
            // No ground or a footprint collision leaves the entity where it is.
            if (g == null || !Fits(nx, g.Value, nz, p.Yaw))
            {
                long now = World.ElapsedMilliseconds;
                if (now - blockedMsgMs > 3000) { blockedMsgMs = now; Err?.Invoke((World.GetEntityById(TowerId) as EntityPlayer)?.Player as IServerPlayer, "siege-tow-blocked"); }
                return;
            }

            p.X = nx; p.Y = g.Value; p.Z = nz;
            // Every 2.5 units travelled plays one of four creak variants.
            creakAcc += (float)Math.Abs(spare);
            if (creakAcc > 2.5f)
            {
                creakAcc = 0;
                SoundP?.Invoke("game:sounds/block/woodcreak_" + (1 + World.Rand.Next(4)), 0.7f + (float)World.Rand.NextDouble() * 0.2f, 16, 0.5f);
            }
        }

        public bool Solid(int x, int y, int z)
        {
            IBlockAccessor acc = World.BlockAccessor;
            BlockPos bp = new BlockPos(x, y, z, e.Pos.Dimension);
            Block b = acc.GetBlock(bp);
            // Block id 0 and blocks without collision boxes never count as solid.
            if (b == null || b.Id == 0) return false;
            Cuboidf[] boxes = b.GetCollisionBoxes(acc, bp);
            if (boxes == null || boxes.Length == 0) return false;
            // Only a box whose top rises above 0.3 counts, so very low boxes are passable.
            foreach (Cuboidf c in boxes) if (c.Y2 > 0.3f) return true;
            return false;
        }

        private double? GroundAt(double x, double y, double z)
        {
            // The 0.01 bias keeps a Y just below a whole number on that block; for example, 4.995
            // floors as 5.
            int bx = (int)Math.Floor(x), bz = (int)Math.Floor(z), by = (int)Math.Floor(y + 0.01);
            if (Solid(bx, by, bz))
            {
                // Steps up one block only when the two blocks above it are clear; otherwise the
                // move is blocked.
                if (!Solid(bx, by + 1, bz) && !Solid(bx, by + 2, bz)) return by + 1;
                return null;
            }
            for (int i = 0; i <= 3; i++)
            {
                // Searches down for the first solid block, allowing a drop of up to three blocks,
                // and returns the height of its top.
                if (Solid(bx, by - i - 1, bz)) return by - i;
                if (Solid(bx, by - i, bz)) return null;
            }
            return null;
        }

        private bool Fits(double x, double y, double z, float yaw)
        {
            Vec3d f = Fwd(yaw);
            // Sideways unit vector, perpendicular to forward in the horizontal plane.
            double sx = -f.Z, sz = f.X;
            int by = (int)Math.Floor(y + 0.01);
            foreach ((double u, double v) in footprint)
            {
                double wx = x + f.X * u + sx * v, wz = z + f.Z * u + sz * v;
                // Only the block layer one above the ground layer is tested.
                if (Solid((int)Math.Floor(wx), by + 1, (int)Math.Floor(wz))) return false;
            }
            return true;
        }

        public float RollFrame()
        {
            if (double.IsNaN(lastX)) { lastX = e.Pos.X; lastZ = e.Pos.Z; }
            Vec3d f = Fwd(e.Pos.Yaw);
            // Signed distance moved along forward since the last call, so moving in reverse plays
            // frames backwards.
            double along = (e.Pos.X - lastX) * f.X + (e.Pos.Z - lastZ) * f.Z;
            lastX = e.Pos.X; lastZ = e.Pos.Z;
            // A move of more than 2 in one call counts as zero.
            if (Math.Abs(along) > 2) along = 0;
            // Example: moving 0.405 with circumference 4.05 advances 3 of 30 frames; Mod wraps the
            // result into 0 to 30.
            rollFrame = (float)GameMath.Mod(rollFrame + along / P.WheelCircumference * RollFrames, RollFrames);
            return rollFrame;
        }

        /// <summary>
        /// The next RollFrame call then takes a new baseline and advances nothing.
        /// </summary>
        public void ResetRoll() => lastX = double.NaN;
    }
}
