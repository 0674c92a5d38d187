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
            double t = 20.0 / vel.X;
            var at = OnagerBallistics.At(from, vel, 20f, t);
            Assert.Equal(5, at.Z, 2);
            Assert.Equal(0, at.Y, 2);
        }
    }
}
