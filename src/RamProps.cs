/*
 * Tuning values for a ram: damage to doors and fortifications, door hit points, timing, reach and
 * use range.
 */
namespace BraveRia
{
    public class RamProps
    {
        public float DoorDamage = 35, FortDamage = 30;
        public float DoorHpWood = 150, DoorHpMetal = 450;
        public int ImpactMs = 1000, CooldownMs = 1700;
        public float ReachMin = 1.6f, ReachMax = 2.8f, HitHeight = 1.13f;
        public float UseRange = 4f, YawOffsetDeg = 180f;
    }
}
