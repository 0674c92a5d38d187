/*
 * Tests the siege ram and the ladder kit by playing host scripts built from reusable parts. Ram
 * places the ram as entity 2, Swings builds n swing-and-recover pairs, and Run joins the parts
 * into one script for a fresh Play. Tests check gate damage and memory, what the strike band hits,
 * towing, repair and breaking, creative pickup, the swing animation and cooldown by reading the
 * printed notices and sounds.
 */
using System.Linq;
using Xunit;

namespace BraveRia.Tests
{
    [Collection("host")]
    public class RamTests
    {
        // The ram lands at 64.5 3 66.5 facing +Z; its strike band is z 68..69 at y 4.
        static readonly string[] Ram = { "give lhinsignia:siegeram", "useitem 64 2 66 up" };
        /// <summary>
        /// Each swing is an interact followed by 1.8 s, long enough for the next swing to be
        /// accepted; Swings(2) gives interact, wait, interact, wait.
        /// </summary>
        static string[] Swings(int n) => Enumerable.Repeat(new[] { "interact 2", "wait 1.8" }, n).SelectMany(x => x).ToArray();
        /// <summary>
        /// Every call starts its own Play, so no state carries over between tests.
        /// </summary>
        static string Run(params string[][] parts) => new Play().Run(parts.SelectMany(x => x).ToArray());

        [Fact]
        public void PlacedRamBreaksAWoodenDoorAndANewDoorStartsWhole()
        {
            // A wooden door drops 23 points per swing, 77% then 54%. The fifth swing breaks it and
            // leaves air, and a new door placed there starts whole at 77% after one swing.
            string o = Run(Ram, new[] { "give game:door-wood 2", "place 64 4 68" }, Swings(5), new[] { "entities", "block 64 4 68", "place 64 4 68" }, Swings(1));
            Assert.Contains("2 lhinsignia:siegeram at 64.5 3 66.5 yaw 180", o);
            Assert.Contains("The gate holds: 77% left", o);
            Assert.Contains("The gate holds: 7% left", o);
            Assert.Contains("[drop] 1x game:door-wood", o);
            Assert.Contains("block 64, 4, 68: game:air", o);
            Assert.EndsWith("The gate holds: 77% left", o);
        }

        [Fact]
        public void StrikeOnRockAirAndFortifiedBlock()
        {
            // The first swing strikes empty air, then granite, then fortified cobblestone placed
            // after breaking the granite.
            string o = Run(Ram, Swings(1), new[] { "give game:rock-granite", "place 64 4 69" }, Swings(1),
                new[] { "break 64 4 69", "give lhinsignia:fortifyblueprint-50", "craft lhinsignia:fortifyblueprint-50 game:cobblestone-granite", "place 64 4 69" },
                Swings(1), new[] { "info 64 4 69" });
            Assert.Contains("game:sounds/effect/woodswitch at 64.5 4.1 69.3", o);
            Assert.Contains("The ram cannot break that", o);
            // One swing takes the fortified block down to 20 of its 50.
            Assert.Contains("Fortified: 20/50", o);
        }

        [Fact]
        public void TowRollRepairDamageBreak()
        {
            // Eight steps move the player back half a block each along −z, from 63.5 to 60,
            // pulling the ram behind.
            var tow = Enumerable.Range(1, 8).SelectMany(i => new[] { $"tp 64 3 {64 - i * 0.5}", "wait 0.5" }).ToArray();
            // The ctrl-interact during the swing is refused; the one 1.8 s later starts the tow.
            string o = Run(Ram, new[] { "interact 2", "interact 2 ctrl", "wait 1.8", "interact 2 ctrl", "wait 0.1", "info 2", "help 2" }, tow,
                new[] { "interact 2", "entities", "anim 2", "interact 2 ctrl", "give game:axe-iron", "attack 2", "give game:plank-oak 5", "interact 2", "wait 30", "interact 2", "wait 0.1", "entities", "give game:axe-iron" },
                Enumerable.Repeat("attack 2", 60).ToArray());
            Assert.Contains("The ram is swinging", o);
            Assert.Contains("Being towed", o);
            Assert.Contains("right+ctrl: Release the tow", o);
            Assert.Contains("Someone is already towing it", o);
            Assert.Contains("walkspeed 0.55", o);
            Assert.Matches(@"lhinsignia:siegeram at 64\.\d+ 3 62\.\d+", o);
            Assert.Matches(@"roll@[1-9]", o);
            Assert.Contains("Recently hit, repair in 30 s", o);
            Assert.Contains("game:sounds/block/planks", o);
            // In the output after the first repair refusal, the ram reports hp 700 once the planks
            // have mended it.
            Assert.Contains("hp 700", o.Split("Recently hit")[1]);
            Assert.Contains("[drop] 6x game:plank-oak", o);
            Assert.Contains("[drop] 3x game:firewood", o);
        }

        [Fact]
        public void CreativePickupGivesTheKit()
        {
            string o = Run(Ram, new[] { "mode creative", "wait 0.1", "help 2", "attack 2 shift", "wait 0.1", "entities", "inv" });
            Assert.Contains("left+shift: Pick up", o);
            Assert.DoesNotContain("lhinsignia:siegeram at", o);
            Assert.Contains("slot 0 (active): 1x lhinsignia:siegeram", o);
        }

        [Fact]
        public void EachSwingRestartsTheSwingAnimation()
        {
            string o = Run(Ram, Swings(1), new[] { "interact 2", "wait 0.5", "anim 2" });
            // The animation is at 13.5 after 0.5 s, so the second swing restarted it.
            Assert.Contains("animations: swing@13.5,", o);   // restarted 9 steps ago; a running one would be at 7.5
        }

        [Fact]
        public void PlayerCannotPlaceTheLadder()
        {
            string o = Run(new[] { "give lhinsignia:siegeladder", "place 64 3 70", "block 64 3 70" });
            Assert.Contains("A siege ladder has to be hooked onto a wall", o);
            Assert.Contains("game:air", o);
        }

        [Fact]
        public void OnlyTheFirstSolidBlockInTheBandIsStruck()
        {
            // Doors ring the band at z 67 and 70 and above and below z 68, with grass at z 68 in
            // the band, so the first swing finds nothing solid to strike.
            string o = Run(Ram, new[] { "give game:door-wood 9", "place 64 4 67", "place 64 4 70", "place 64 3 68", "place 64 5 68", "give game:tallgrass", "place 64 4 68" },
                Swings(1), new[] { "give game:door-wood 2", "place 64 4 69" }, Swings(1));
            // The miss sound at 69.3 plays only once, on the first swing.
            Assert.Single(o.Split("woodswitch at 64.5 4.1 69.3").Skip(1));
            // The door placed at 64 4 69 inside the band is struck on the next swing.
            Assert.Contains("crusher-impact", o.Split("place 64 4 69")[1]);
            Assert.Contains("sounds/block/door at 64.5 4.5 69.5", o);
        }

        [Fact]
        public void GateMemoryIsForgottenAfterTwoMinutes()
        {
            // After 100 s the gate is still remembered and falls to 54%; after a further 120 s it
            // is forgotten and starts over at 77%.
            string o = Run(Ram, new[] { "give game:door-wood", "place 64 4 68" }, Swings(1), new[] { "wait 100" }, Swings(1), new[] { "wait 120" }, Swings(1));
            Assert.Equal(new[] { "77", "54", "77" }, System.Text.RegularExpressions.Regex.Matches(o, @"holds: (\d+)%").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void MetalDoorHoldsThriceAsLong()
        {
            string o = Run(Ram, new[] { "give game:door-iron", "place 64 4 68" }, Swings(2));
            Assert.Contains("game:sounds/block/heavymetal-hit", o);
            // An iron door loses 7 then 8 points per swing against a wooden door's 23.
            Assert.Contains("holds: 93%", o);
            Assert.Contains("holds: 85%", o);
        }

        [Fact]
        public void SwingsDuringCooldownOrOutOfRangeDoNothing()
        {
            // Swings 1.2 s and 1.6 s after the first fall in the cooldown, and the one from z 71.5
            // is out of reach.
            string o = Run(Ram, new[] { "give game:door-wood", "place 64 4 68", "interact 2", "wait 1.2", "interact 2", "wait 0.4", "interact 2", "wait 1.5",
                "tp 64 3 71.5", "interact 2", "wait 1.8", "tp 64 3 64", "interact 2", "wait 1.8" });
            // Only the first and the last swing register, leaving 54%.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(o, "holds:").Count);
            Assert.Contains("holds: 54%", o);
        }
    }
}
