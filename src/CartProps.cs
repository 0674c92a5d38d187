/*
 * Plain public fields with defaults for a towed cart, so every instance starts with these values
 * and any of them can be changed after construction; nothing here validates them.
 */
namespace BraveRia
{
    /// <summary>Cart gameplay settings. Units: seconds, m/s, degrees.</summary>
    public class CartProps
    {
        public float TowSpeed = 1.6f;            // cart target speed, m/s
        public float TowTurnDegPerSec = 40f;     // cart yaw rate limit
        public float TowHitch = 3.1f;            // position to hitch point, backwards along forward
        public float TowGrab = 2.6f;             // grab radius around a standing player
        public float TowBreak = 3.2f;            // distance where the rope breaks
        public float TowSlow = 0.45f;            // taken off the tower's walkspeed while towing
        public float WheelCircumference = 1.96f; // rolling distance per revolution
    }
}
