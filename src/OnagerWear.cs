/*
 * Skein wear settings of an onager, read from its "wear" attributes: the loss per shot, the snap
 * threshold, chance and damage, the range and spread multipliers at a worn-out skein, and the
 * fibers that restore it.
 */
namespace BraveRia
{
    public class OnagerWearProps
    {
        public float PerShot = 0.02f;
        /// <summary>Below SnapBelow each shot snaps the skein with SnapChance, dealing SnapHp to the engine.</summary>
        public float SnapBelow = 0.25f, SnapChance = 0.15f, SnapHp = 60f;
        /// <summary>At skein 0: range times MinRangeMul, spread times MaxSpreadMul.</summary>
        public float MinRangeMul = 0.5f, MaxSpreadMul = 3f;
        public OnagerReskein[] Reskein = { new OnagerReskein { Code = "game:flaxtwine", Gain = 0.5f } };
    }

    /// <summary>A fiber item (wildcard code) that adds Gain to the skein.</summary>
    public class OnagerReskein
    {
        public string Code;
        public float Gain = 0.5f;
    }
}
