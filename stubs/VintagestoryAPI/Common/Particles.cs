// Stand-in of the engine's API (not the engine): particle descriptions. Nothing is drawn; the host records what was spawned.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumParticleModel { Quad, Cube }

    public interface IParticlePropertiesProvider
    {
        float Quantity { get; }
    }

    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public float LifeLength, GravityEffect, MinSize, MaxSize;
        public EnumParticleModel ParticleModel;
        public int VertexFlags;
        public bool WithTerrainCollision;
        public EvolvingNatFloat SizeEvolve, OpacityEvolve;
        /// <summary>
        /// Quantity is the fixed midpoint here, so 10 to 20 particles give 15. The game's
        /// SimpleParticleProperties draws it at random between the bounds.
        /// </summary>
        public float Quantity => MinQuantity + AddQuantity / 2;

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity,
            Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color;
            MinPos = minPos; AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity; AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
        }
    }
}
