/*
 * Checks pure helpers without a running game. A solved onager launch speed must hit its target.
 * Pitch must land where its falling arc says. Fort zone corners must sort into a box that distance
 * is measured against.
 */
using Vintagestory.API.MathTools;
using Xunit;

namespace BraveRia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SolvedSpeedReachesTheTarget()
        {
            var from = new Vec3d(0, 2, 0);
            var target = new Vec3d(20, 0, 5);
            Assert.True(OnagerBallistics.SolveSpeed(from, target, 20f, 45f, out float v));
            var vel = OnagerBallistics.Velocity(OnagerBallistics.YawToward(20, 5, 0), v, 45f, 0);
            // This is the time to cover the 20 blocks in X. At that moment Z and Y must match the
            // target to two decimals.
            double t = 20.0 / vel.X;
            var at = OnagerBallistics.At(from, vel, 20f, t);
            Assert.Equal(5, at.Z, 2);
            Assert.Equal(0, at.Y, 2);
        }

        [Fact]
        public void PitchFallsAlongItsArc()
        {
            var v0 = new Vec3d(1.2, -0.25, 0);
            Assert.Equal(4.0 / 9, BlockPitchCauldron.FlightTime(new Vec3d(0, 1, 0), v0, 0), 6);
            Assert.Equal(0.05, BlockPitchCauldron.FlightTime(new Vec3d(0, 0, 0), new Vec3d(0, -5, 0), 3), 6);
            // Landing X is the unchanged horizontal speed times the same 4/9 flight time.
            Assert.Equal(1.2 * 4 / 9, BlockPitchCauldron.Landing(new Vec3d(0, 1, 0), v0, 0).X, 6);
        }

        [Fact]
        public void ZoneCornersNormalizeAndDistanceIsToTheBox()
        {
            var a = new BlockPos(5, 1, 9); var b = new BlockPos(2, 4, 3);
            FortZone.Normalize(ref a, ref b);
            Assert.Equal((2, 1, 3, 5, 4, 9), (a.X, a.Y, a.Z, b.X, b.Y, b.Z));
            Assert.Equal(0, FortZone.DistSq(new Vec3d(4, 2, 5), a, b));
            // The box reaches X = 6, the far side of block 5, so a point at X 8 is 2 away and the
            // squared distance is 4.
            Assert.Equal(4, FortZone.DistSq(new Vec3d(8, 2, 5), a, b));
        }
    }
}
