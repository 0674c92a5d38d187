/*
 * Tests the onager siege engine end to end by playing host command scripts through a fresh Play
 * and checking the printed output, with a few direct reads and writes on the spawned entity. A
 * placed kit becomes entity 2, which the Engine helper fetches, and tests that need a ready engine
 * first replay the Cocked or Loaded script. Each test covers one rule: placement, winding,
 * loading, flight and range, impact damage, turning, skein wear, crew access, repair, breaking,
 * pickup, help text and reload mid-throw. LandZ and Health pull numbers out of the printed lines
 * so that tests can compare them.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Xunit;

namespace BraveRia.Tests
{
    [Collection("host")]
    public class OnagerTests
    {
        /// <summary>
        /// Places the kit at 64 2 66 and starts winding; one second of winding reads 25% in
        /// WindingRisesPausesAwayAndCocks, so the 4.5 s wait leaves the arm cocked.
        /// </summary>
        static readonly string[] Cocked = { "give lorrivel:onager", "useitem 64 2 66 up", "interact 2", "wait 4.5" };
        /// <summary>
        /// Cocked plus two stones in hand and a second interact that loads one, leaving one stone
        /// for a later reload.
        /// </summary>
        static readonly string[] Loaded = { "give lorrivel:onager", "useitem 64 2 66 up", "interact 2", "wait 4.5", "give lorrivel:onagershot-stone 2", "interact 2" };

        /// <summary>
        /// Entity 1 is the first player, so the first thing spawned into a fresh Play, the placed
        /// onager, gets id 2.
        /// </summary>
        static EntityOnager Engine(Play p) => (EntityOnager)p.Game.Server.WorldImpl.GetEntityById(2);
        /// <summary>
        /// Takes the z coordinate from the first "crusher-impact1 at x y z" line. The invariant
        /// culture parses the dot as the decimal point in any locale, and output with no impact
        /// line makes the parse throw, which fails the test.
        /// </summary>
        static double LandZ(string o) => double.Parse(Regex.Match(o, @"crusher-impact1 at \S+ \S+ (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void KitPlacesTheEngineFacingTheView()
        {
            var p = new Play();
            string o = p.Run("give lorrivel:onager", "look 90 0", "useitem 64 2 66 up", "entities", "inv");
            Assert.Contains("2 lhinsignia:onager at 64.5 3 66.5 yaw 270", o);
            // In survival the placed kit is consumed, so no slot is listed; the creative run on
            // the next line keeps it.
            Assert.DoesNotContain("slot 0", o);
            Assert.Contains("slot 0 (active): 1x lorrivel:onager", p.Run("mode creative", "give lorrivel:onager", "useitem 70 2 66 up", "inv"));
        }

        [Fact]
        public void WindingRisesPausesAwayAndCocks()
        {
            var p = new Play();
            Assert.Contains("Winding: 25%", p.Run("give lorrivel:onager", "useitem 64 2 66 up", "interact 2", "wait 1", "info 2"));
            // Teleporting 14 blocks away freezes winding at 25% for the second that passes.
            Assert.Contains("Winding: 25%", p.Run("tp 64 3 80", "wait 1", "info 2"));
            // Back beside it, 1 s plus 3.5 s makes the same 4.5 s that the Cocked script waits.
            Assert.Contains("Cocked, ready to load", p.Run("tp 64 3 64", "wait 3.5", "info 2"));
        }

        [Fact]
        public void LoadingTakesOneShotAndShowsItsSling()
        {
            var p = new Play();
            p.Run(Cocked);
            // Resin is not a shot, so the engine refuses it.
            Assert.Contains("Hold an onager shot to load it", p.Run("give game:resin 2", "interact 2"));
            // Three boulders go in and one is loaded, so two stay in the slot; the shape dump
            // shows only the boulder sling element.
            string o = p.Run("give lorrivel:onagershot-boulder 3", "interact 2", "inv", "wait 0.1", "info 2", "shape 2");
            Assert.Contains("slot 0 (active): 2x lorrivel:onagershot-boulder", o);
            Assert.Contains("Loaded with: Onager boulder", o);
            Assert.Contains("SlingBoulder", o);
            Assert.DoesNotContain("SlingStone", o);
        }

        [Fact]
        public void FiredStoneFliesAndLandsFartherForAFasterDial()
        {
            var p = new Play();
            p.Run(Loaded);
            // Half a second after firing, the stone is still an entity in flight.
            Assert.Contains("lorrivel:onagershot-stone at", p.Run("interact 2", "wait 0.5", "entities"));
            // Two more seconds land it. One shot leaves the skein at 88% and takes 3 durability,
            // 600 to 597.
            string o = p.Run("wait 2", "entities", "info 2");
            Assert.DoesNotContain("onagershot-stone at", o);
            Assert.Contains("At rest", o);
            Assert.Contains("Skein: 88%", o);
            Assert.Contains("Durability: 597/600", o);
            double far = LandZ(o);

            // Winds again and loads the stone left over from Loaded.
            p.Run("interact 2", "wait 4.5", "interact 2");
            // Sets the dial directly to its slowest setting, so the second shot must land 10 to 20
            // blocks short of the first.
            Engine(p).Speed = Engine(p).P.MinSpeed;
            double near = LandZ(p.Run("interact 2", "wait 2.5"));
            Assert.InRange(far - near, 10, 20);
        }

        [Fact]
        public void ImpactDamageFallsOffWithDistanceAndRespectsPvp()
        {
            // Both PvP settings run on fresh worlds; only the player's damage may depend on it.
            foreach (bool pvp in new[] { true, false })
            {
                var p = new Play();
                p.Game.Server.AllowPvP = pvp;
                p.Run(Loaded);
                // Dummy 3 at x 67.3 and dummy 4 at x 62.5 lie at different distances from where
                // the shot lands, with player2 nearby at 65 3 97.
                string o = p.Run("spawn game:dummy 67.3 3 94.5", "spawn game:dummy 62.5 3 94.5", "as player2", "tp 65 3 97", "as player1", "interact 2", "wait 2.5", "entities");
                float near = Health(o, "3 game:dummy"), far = Health(o, "4 game:dummy");
                // Both dummies drop below 20 health, and dummy 3 loses more, so the nearer target
                // takes more damage.
                Assert.True(near < far && far < 20, o);
                Assert.Equal(pvp, Health(o, "game:player at 65") < 20);
            }
        }

        /// <summary>
        /// The greedy .* stays on the matched line because . does not cross a newline, so it reads
        /// that entity's own health value.
        /// </summary>
        static float Health(string o, string who) => float.Parse(Regex.Match(o, Regex.Escape(who) + @".* health (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void FiringIsRefusedWhileTurning()
        {
            var p = new Play();
            p.Run(Loaded);
            // Writing 0 into lhoTYaw puts the engine into a turning state, and firing is then
            // refused.
            Engine(p).WatchedAttributes.SetFloat("lhoTYaw", 0);
            Assert.Contains("The onager is still turning", p.Run("interact 2"));
            // The refused shot stays loaded.
            Assert.Contains("Loaded, ready to fire", p.Run("wait 0.1", "info 2"));
        }

        [Fact]
        public void SkeinWearsWeakensSnapsAndIsRestoredAtRest()
        {
            var p = new Play();
            p.Run("give lorrivel:onager", "useitem 64 2 66 up");
            string all = "";
            // Each of the six rounds winds, loads a boulder, fires and waits for it to land.
            for (int i = 0; i < 6; i++) all += p.Run("interact 2", "wait 4.5", "give lorrivel:onagershot-boulder", "interact 2", "interact 2", "wait 2");
            Assert.Contains("The skein is worn and may snap", all);
            Assert.Contains("The skein snapped!", all);
            // 600 start, minus 3 per shot for six shots, minus 60 when the skein snaps, gives 522.
            Assert.Equal(600 - 6 * 3 - 60, SiegeHp.Get(Engine(p), 600));
            Assert.Contains("The skein has snapped; restore it first", p.Run("interact 2"));
            // With a snapped skein the range shown drops to 20 blocks.
            Assert.Contains("Range: 20 blocks", p.Run("info 2"));
            // Two flax twine bring the skein back to 50%.
            Assert.Contains("Skein: 50%", p.Run("give game:flaxtwine 2", "interact 2", "wait 0.1", "info 2"));
            // The empty-hand interact starts winding, so the engine is no longer at rest and the
            // next twine is refused.
            Assert.Contains("only be restored while the onager is at rest", p.Run("empty", "interact 2", "give game:flaxtwine", "interact 2"));
        }

        [Fact]
        public void SpeedCapFollowsTheSkein()
        {
            var p = new Play();
            p.Run("give lorrivel:onager", "useitem 64 2 66 up");
            var e = Engine(p);
            // At full skein and top speed the shown range is 40 blocks.
            e.Speed = e.P.MaxSpeed;
            Assert.Contains("Range: 40 blocks", p.Run("wait 0.1", "info 2"));
            e.Skein = 0.5f;
            // At skein 0.5 the cap becomes 28.3·√0.75 ≈ 24.5, and the range falls by the factor
            // 0.75 to 30 blocks.
            Assert.Equal(28.3f * System.MathF.Sqrt(0.75f), e.MaxSpeedFor(null), 2);
            Assert.Contains("Range: 30 blocks", p.Run("wait 0.1", "info 2"));
        }

        [Fact]
        public void CrewRules()
        {
            var p = new Play();
            p.Run("give lorrivel:onager", "useitem 64 2 66 up", "interact 2");
            // Player1 started winding, so a second player is turned away.
            Assert.Contains("[notice to player2] Another crew is working this onager", p.Run("as player2", "interact 2"));
            // the crew leaves for 5 min: anyone may load, and the loader may fire while others may not
            p.Run("as player1", "tp 90 3 64", "wait 302", "as player2", "tp 64 3 64", "interact 2", "wait 5");
            // Player2 took over the abandoned engine, and loading the stone succeeds and prints a
            // line containing clayform.
            Assert.Contains("clayform", p.Run("give lorrivel:onagershot-stone", "interact 2"));
            Assert.Contains("[notice to player3] Another crew", p.Run("as player3", "tp 64 3 64", "interact 2"));
            // Player2 loaded this shot, so player2 may fire it, and the latch sound plays.
            Assert.Contains("sounds/effect/latch", p.Run("as player2", "interact 2"));
            // claim access overrides the crew
            p.Run("wait 2", "interact 2");
            // Once player3 holds a claim over the area, player3 can wind the engine as entity 4
            // despite player2's crew.
            Assert.Contains("animations: bladegrinding", p.Run("as player3", "claim 60 0 60 70 10 70", "interact 2", "wait 1", "anim 4"));   // player3 (entity 4) now winds
        }

        [Fact]
        public void AxeHitsRepairWaitsAndPlanksMend()
        {
            var p = new Play();
            p.Run("give lorrivel:onager", "useitem 64 2 66 up");
            // One iron axe hit takes 12 durability, 600 to 588.
            Assert.Contains("Durability: 588/600", p.Run("give game:axe-iron", "attack 2", "wait 0.1", "info 2"));
            Assert.Contains("Recently hit, repair in 30 s", p.Run("give game:plank-oak 2", "interact 2"));
            // After the 30 s wait the plank repair restores all 600.
            Assert.Contains("Durability: 600/600", p.Run("wait 30", "interact 2", "wait 0.1", "info 2", "inv"));
            var e = Engine(p);
            e.ReceiveDamage(new DamageSource { Type = EnumDamageType.PiercingAttack }, 100);
            // 100 piercing damage removes only 10 durability, leaving 590.
            Assert.Equal(590, SiegeHp.Get(e, 600), 2);
            e.Ignite();
            p.Run("wait 1");
            // One second of burning costs about 8 more, 590 to 582.
            Assert.Equal(582, SiegeHp.Get(e, 600), 1);
        }

        [Fact]
        public void BreakDropsSalvageWheelsAndShot()
        {
            var p = new Play();
            // Fits wheels, winds, loads a boulder and then takes an axe, so the break must give
            // back the wheels and the loaded shot.
            p.Run("give lorrivel:onager", "useitem 64 2 66 up", "give lorrivel:onagerwheels", "interact 2", "interact 2", "wait 4.5", "give lorrivel:onagershot-boulder", "interact 2", "give game:axe-iron");
            string o = "";
            // Fifty axe hits are enough to destroy it.
            for (int i = 0; i < 50; i++) o += p.Run("attack 2");
            o += p.Run("entities");
            foreach (var d in new[] { "6x game:plank-oak", "2x game:flaxtwine", "1x lorrivel:onagerwheels", "1x lorrivel:onagershot-boulder" }) Assert.Contains("[drop] " + d, o);
            Assert.DoesNotContain("lhinsignia:onager", o);
        }

        [Fact]
        public void CreativeShiftAttackPicksUpWithWheelsAndShot()
        {
            var p = new Play();
            // The empty before the shift-attack makes the pickup happen with a bare hand.
            string o = p.Run("mode creative", "give lorrivel:onager", "useitem 64 2 66 up", "give lorrivel:onagerwheels", "interact 2", "empty", "interact 2", "wait 4.5",
                "give lorrivel:onagershot-stone", "interact 2", "empty", "attack 2 shift", "inv", "entities");
            // The trailing newline matches only the kit line itself, not the onagerwheels or
            // onagershot codes that share its prefix.
            foreach (var s in new[] { "lorrivel:onager\n", "lorrivel:onagerwheels", "lorrivel:onagershot-stone" }) Assert.Contains(s, o);
            Assert.DoesNotContain("lhinsignia:onager", o);
        }

        [Fact]
        public void HelpFollowsThePhase()
        {
            var p = new Play();
            Assert.Contains("right: Wind the arm", p.Run("give lorrivel:onager", "useitem 64 2 66 up", "wait 0.1", "help 2"));
            Assert.Contains("right: Load a shot [1x Onager stone, 1x Onager boulder, 1x Onager shrapnel]", p.Run("interact 2", "wait 4.5", "help 2"));
            Assert.Contains("right: Fire", p.Run("give lorrivel:onagershot-stone", "interact 2", "wait 0.1", "help 2"));
        }

        [Fact]
        public void ReloadMidThrowComesBackLoadedOrAtRest()
        {
            var p = new Play();
            p.Run(Loaded);
            // A reload 0.1 s into the throw restores the engine still loaded with the stone.
            Assert.Contains("Loaded with: Onager stone", p.Run("interact 2", "wait 0.1", "reload", "wait 1", "info 2"));
            // A reload 0.5 s in, with the stone airborne, comes back at rest, and no shot entity
            // is left.
            string o = p.Run("interact 2", "wait 0.5", "reload", "wait 2", "info 2", "entities");
            Assert.Contains("At rest", o);
            Assert.DoesNotContain("onagershot", o);
        }
    }
}
