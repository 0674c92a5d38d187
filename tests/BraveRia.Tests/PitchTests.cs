/*
 * Tests the pitch cauldron block by playing host scripts: placing and facing, filling with resin
 * and firewood, lighting and burning, heating, pouring on creatures and players, and what breaking
 * drops. Pot reads the block entity at 64 3 66, and Block reads a block's code path, whose parts
 * show facing, fill state and whether it is lit. The Hot script brings a south-facing kettle to
 * pour temperature, and most pour tests start from it. Assertions check both the printed notices
 * and these direct reads, and several tests reload the world mid-action to check what is kept.
 */
using Vintagestory.API.MathTools;
using Xunit;

namespace BraveRia.Tests
{
    [Collection("host")]
    public class PitchTests
    {
        /// <summary>
        /// The item code always reads north-empty-out; placement picks the real facing, as
        /// PlaceFacesAwayFromThePlayerTiesToZ shows.
        /// </summary>
        const string Kettle = "give braveria:pitchcauldron-north-empty-out";
        // A south-facing kettle at 64 3 66 with 32 resin, one spare log after lighting, hot after 46 s.
        static readonly string[] Hot = { Kettle, "place 64 3 66", "give game:resin 32", "use 64 3 66", "give game:firewood 2",
            "use 64 3 66", "use 64 3 66", "empty", "ignite 64 3 66 2", "wait 46" };

        /// <summary>
        /// Every test uses 64 3 66 as its main kettle spot, so Pot reads the block entity there.
        /// </summary>
        static BEPitchCauldron Pot(Play p) => (BEPitchCauldron)p.Game.Server.WorldImpl.GetBlockEntity(new BlockPos(64, 3, 66));
        /// <summary>
        /// Reads the block at y 3, the layer where these tests place kettles, and returns its code
        /// path so the facing and state can be compared.
        /// </summary>
        static string Block(Play p, int x = 64, int z = 66) => p.Game.Server.WorldImpl.GetBlock(new BlockPos(x, 3, z)).Code.Path;

        [Fact]
        public void PlaceFacesAwayFromThePlayerTiesToZ()
        {
            var p = new Play();
            // With the player near 64, 64, each kettle faces away from the player. At 66 3 66 the
            // x and z offsets are both 2, and the tie goes to z, which gives south.
            p.Run(Kettle, "place 64 3 66", Kettle, "place 66 3 64", Kettle, "place 62 3 64", Kettle, "place 64 3 62", Kettle, "place 66 3 66");
            Assert.Equal("pitchcauldron-south-empty-out", Block(p));
            Assert.Equal("pitchcauldron-east-empty-out", Block(p, 66, 64));
            Assert.Equal("pitchcauldron-west-empty-out", Block(p, 62, 64));
            Assert.Equal("pitchcauldron-north-empty-out", Block(p, 64, 62));
            Assert.Equal("pitchcauldron-south-empty-out", Block(p, 66, 66));
        }

        [Fact]
        public void ResinTakesWhatFitsThenFull()
        {
            var p = new Play();
            p.Run(Kettle, "place 64 3 66", "give game:resin 12", "use 64 3 66");
            Assert.Equal(12, Pot(p).Resin);
            Assert.Equal("pitchcauldron-south-filled-out", Block(p));
            // 12 resin is already in and the cap is 32, so 20 of the 30 go in and 10 stay in the
            // slot; the last use then reports the kettle full.
            string o = p.Run("give game:resin 30", "use 64 3 66", "inv", "info 64 3 66", "use 64 3 66");
            Assert.Contains("slot 0 (active): 10x game:resin", o);
            Assert.Contains("Resin: 32 (one pour takes 16)\nHeat: 0%", o);
            Assert.Contains("The cauldron is full of resin", o);
            Assert.Equal(32, Pot(p).Resin);
        }

        [Fact]
        public void FuelUpToFourThenFull()
        {
            var p = new Play();
            // Four of the five uses add a log, the fifth is refused, and 2 of the 6 logs stay in
            // hand.
            string o = p.Run(Kettle, "place 64 3 66", "give game:firewood 6", "use 64 3 66", "use 64 3 66", "use 64 3 66", "use 64 3 66", "use 64 3 66", "inv");
            Assert.Equal(4, Pot(p).Fuel);
            Assert.Contains("No room for more firewood", o);
            Assert.Contains("slot 0 (active): 2x game:firewood", o);
        }

        [Fact]
        public void LightsOnlyWithFuelAndBurnsPieceByPiece()
        {
            var p = new Play();
            // An empty kettle with no fuel cannot be lit.
            Assert.Contains("ignite: NotIgnitable", p.Run(Kettle, "place 64 3 66", "ignite 64 3 66 2"));
            // One second of igniting only reaches Ignitable, two seconds lights it, and a third
            // try finds it already lit.
            string o = p.Run("give game:firewood 2", "use 64 3 66", "use 64 3 66", "ignite 64 3 66 1", "ignite 64 3 66 2", "ignite 64 3 66 2");
            Assert.Contains("ignite: Ignitable\n> ignite 64 3 66 2\n[server sound] game:sounds/torch-ignite at 64.5 3.6 66.5\nignite: IgniteNow\n> ignite 64 3 66 2\nignite: NotIgnitable", o);
            Assert.Equal("pitchcauldron-south-empty-lit", Block(p));
            // Lighting burns one of the two logs, so one stays spare.
            Assert.Equal(1, Pot(p).Fuel);
            // Each log burns for 120 s, so after 120.5 s the spare has been started.
            p.Run("wait 120.5");
            Assert.Equal("pitchcauldron-south-empty-lit", Block(p));
            Assert.Equal(0, Pot(p).Fuel);
            Assert.Contains("Firewood: 0 spare, 120 s left", p.Run("info 64 3 66"));   // the next log, the leftover carried over
            // The second log's 120 s run out, and the kettle goes out.
            p.Run("wait 120");
            Assert.Equal("pitchcauldron-south-empty-out", Block(p));
        }

        [Fact]
        public void HeatTurnsHotThenFallsBackWhenTheFireDies()
        {
            var p = new Play();
            // With a full 32 resin, it is still only filled 44 s after lighting and turns hot by
            // 46 s.
            p.Run(Kettle, "place 64 3 66", "give game:resin 32", "use 64 3 66", "give game:firewood 1", "use 64 3 66", "empty", "ignite 64 3 66 2", "wait 44");
            Assert.Equal("pitchcauldron-south-filled-lit", Block(p));
            p.Run("wait 2");
            Assert.Equal("pitchcauldron-south-hot-lit", Block(p));
            p.Run("wait 95");   // the only log burns out at 120 s; hot holds until the heat drops under 0.85
            Assert.Equal("pitchcauldron-south-hot-out", Block(p));
            // At 165 s the kettle has fallen back to filled, and the next use reports 69% heat.
            p.Run("wait 24");
            Assert.Equal("pitchcauldron-south-filled-out", Block(p));
            Assert.Contains("The pitch is not hot yet (69%)", p.Run("use 64 3 66"));
        }

        [Fact]
        public void TooLittleResinNeverHeats()
        {
            var p = new Play();
            // With 10 resin it burns all 50 s yet never turns hot, because heating needs 16.
            string o = p.Run(Kettle, "place 64 3 66", "give game:resin 10", "use 64 3 66", "give game:firewood 1", "use 64 3 66", "empty",
                "ignite 64 3 66 2", "wait 50", "use 64 3 66", "info 64 3 66");
            Assert.Equal("pitchcauldron-south-filled-lit", Block(p));
            Assert.Contains("Too little resin to pour: 10 of 16", o);
            Assert.Contains("Needs at least 16 resin to heat up", o);
        }

        [Fact]
        public void StatusWithEmptyHandOtherItemsDoNothing()
        {
            var p = new Play();
            // A plank and a shift-use each print nothing, and the empty-hand use reports the heat,
            // all without touching the 20 resin.
            string o = p.Run(Kettle, "place 64 3 66", "give game:resin 20", "use 64 3 66", "give game:plank-oak", "use 64 3 66", "use 64 3 66 shift", "empty", "use 64 3 66");
            Assert.EndsWith("> use 64 3 66 shift\n> empty\n> use 64 3 66\n[notice to player1] The pitch is not hot yet (0%)", o);
            Assert.Equal(20, Pot(p).Resin);
        }

        [Fact]
        public void PourOnTheFloorBurnsADummyThenThePuddle()
        {
            var p = new Play();
            p.Run(Hot);
            // The dummy stands on the block in front of the south-facing kettle, where the pour
            // lands.
            string o = p.Run("spawn game:dummy 64.5 3 67.5", "info 64 3 66", "use 64 3 66", "wait 0.5", "entities", "info 64 3 66");
            Assert.Contains("Will pour onto the floor in front", o);
            Assert.Contains("game:sounds/pourmetal", o);
            // Half a second of pitch leaves it at 13.95 health, burning, with walk speed cut to
            // 0.45.
            Assert.Contains("game:dummy at 64.5 3 67.5 yaw 0 alive True health 13.95 on fire walkspeed 0.45", o);
            Assert.Contains("Pouring", o);
            Assert.Contains("[client drew] particles", o);
            Assert.Contains("meshes uploaded 9, drawn 9", o);
            o = p.Run("wait 2.5", "block 64 3 66", "info 64 3 66");
            Assert.Contains("pitchcauldron-south-filled-lit", o);
            Assert.Contains("Resin: 16 (one pour takes 16)\nHeat: 100%", o);   // 16 left keeps the heat
            Assert.Equal(new BlockPos(64, 3, 67), Pot(p).Impact);
            // A fresh dummy on the puddle left at 64 3 67 still catches fire and drops to 17.7 in
            // a second.
            p.Run("spawn game:dummy 64.5 3 67.5", "wait 1");
            Assert.Contains("game:dummy at 64.5 3 67.5 yaw 0 alive True health 17.7 on fire", p.Run("entities"));
            // The 16 resin left keep the heat, so the kettle is hot again after a second.
            Assert.Equal("pitchcauldron-south-hot-lit", Block(p));
        }

        [Theory]
        [InlineData("break 64 2 67", 67, "over the edge in front")]   // front: spout side and the block under it open
        [InlineData("break 64 2 66", 66, "straight down")]            // down: open floor under the kettle
        public void PourModeFollowsTheOpenBlocks(string dig, int z, string where)
        {
            var p = new Play();
            p.Run(Kettle, "place 64 3 66", dig);
            // Digging out the block under the front or under the kettle switches the shown pour
            // mode.
            Assert.Contains("Will pour " + where, p.Run("info 64 3 66"));
            p.Run("give game:resin 32", "use 64 3 66", "give game:firewood 1", "use 64 3 66", "empty", "ignite 64 3 66 2", "wait 46");
            string o = p.Run($"spawn game:dummy 64.5 2 {z}.5", "spawn game:dummy 64.5 3 68.5", "use 64 3 66", "wait 0.5", "entities");
            // The dummy standing in the dug hole at y 2 takes the pour.
            Assert.Contains($"game:dummy at 64.5 2 {z}.5 yaw 0 alive True health 13.95 on fire walkspeed 0.45", o);
            // A dummy two blocks out is untouched: full health, normal speed.
            Assert.Contains("game:dummy at 64.5 3 68.5 yaw 0 alive True health 20 walkspeed 1", o);
            Assert.Equal(new BlockPos(64, 2, z), Pot(p).Impact);
        }

        [Fact]
        public void PourHitsAPlayerOnceAndTheLocalPlayerSeesTheSplat()
        {
            var p = new Play();
            p.Run(Hot);
            // Two players flank the front block at x 63.5 and 65.5, and both stand in the pour.
            p.Run("as player2", "tp 63.5 3 67.5", "as player1", "tp 65.5 3 67.5", "use 64 3 66");
            // Both move away after half a second, so any later health loss comes from burning and
            // not from the pour.
            string o = p.Run("wait 0.5", "entities", "tp 64 3 64", "as player2", "tp 70 3 70", "as player1");
            Assert.Contains("hud textures 1 (braveria:textures/gui/pitchsplat.png); camera shake 0.15", o);
            Assert.Contains("game:player at 63.5 3 67.5 yaw 0 alive True health 13.95 on fire walkspeed 0.45", o);
            Assert.Contains("game:player at 65.5 3 67.5 yaw 0 alive True health 13.95 on fire walkspeed 0.45", o);
            p.Run("wait 1.5");
            var w = p.Game.Server.WorldImpl;
            // An EyesKey count of 1 on each player means each was hit only once.
            Assert.Equal(1, w.GetEntityById(2).WatchedAttributes.GetInt(BEPitchCauldron.EyesKey));
            Assert.Equal(1, w.GetEntityById(1).WatchedAttributes.GetInt(BEPitchCauldron.EyesKey));
            Assert.Contains("game:player at 70 3 70 yaw 0 alive True health 9.98 walkspeed 1", p.Run("wait 7", "entities"));   // slow ends after 8 s
        }

        [Theory]
        [InlineData("", "1x game:firewood")]                               // empty: kettle and firewood
        [InlineData("give game:resin 20|use 64 3 66", "20x game:resin")]   // filled: its resin too
        public void BreakDropsKettleResinAndFirewood(string fill, string drop)
        {
            var p = new Play();
            p.Run(Kettle, "place 64 3 66", "give game:firewood 1", "use 64 3 66");
            // An empty fill string gives one empty command to the host.
            p.Run(fill.Split('|'));
            string o = p.Run("break 64 3 66");
            // Whatever its facing or state, the first drop is always the north-empty-out kettle
            // item.
            Assert.StartsWith("> break 64 3 66\n[drop] 1x braveria:pitchcauldron-north-empty-out", o);
            Assert.Contains(drop, o);
        }

        [Fact]
        public void BreakingAHotKettleKeepsItsResin()
        {
            var p = new Play();
            // The Hot kettle is lit with 32 resin and one spare log.
            p.Run(Hot);
            string o = p.Run("break 64 3 66");
            Assert.Contains("1x game:firewood", o);
            // Breaking it hot gives back the spare log but no resin.
            Assert.DoesNotContain("resin", o);
        }

        [Fact]
        public void TorchLightsOnlyFromALitKettle()
        {
            var p = new Play();
            // A torch held to a cold kettle cannot catch.
            Assert.Contains("ignite: NotIgnitable", p.Run(Kettle, "place 64 3 66", "give game:torch-basic", "lightfrom 64 3 66 2"));
            // Half a second against the lit kettle only reaches Ignitable; two seconds light the
            // torch.
            string o = p.Run("give game:firewood 1", "use 64 3 66", "empty", "ignite 64 3 66 2", "give game:torch-basic", "lightfrom 64 3 66 0.5", "lightfrom 64 3 66 2");
            Assert.Contains("ignite: Ignitable\n> lightfrom 64 3 66 2\nignite: IgniteNow", o);
        }

        [Fact]
        public void ReloadResumesThePourAndThePuddle()
        {
            var p = new Play();
            p.Run(Hot);
            // The reload comes 0.6 s into the pour, after player1 has stepped back to 64 3 64.
            string o = p.Run("spawn game:dummy 64.5 3 67.5", "tp 64.5 3 67.5", "use 64 3 66", "wait 0.6", "entities", "tp 64 3 64",
                "reload", "block 64 3 66", "wait 0.5", "entities");
            // After the reload the kettle is still tipped and lit, and the pour goes on.
            Assert.Contains("pitchcauldron-south-tipped-lit", o);
            // The resumed pour keeps burning the dummy, down to 7.65.
            Assert.Contains("health 7.65 on fire", o);
            // The player left in front is slowed again by the resumed pour.
            Assert.Matches(@"game:player at 64.5 3 67.5 .* walkspeed 0.45\n", o);
            Assert.Matches(@"game:player at 64 3 64 .* walkspeed 1\n", o);   // a restart keeps no pour's slow
            // Once the pour has finished, a dummy on the puddle burns for a second, the world
            // reloads, and the puddle keeps burning after the restart.
            p.Run("wait 2.5", "spawn game:dummy 64.5 3 67.5", "wait 1", "reload", "wait 1");
            Assert.Contains("health 15.23 on fire", p.Run("entities"));
        }

        [Fact]
        public void ClientShowsFlamesAndHelp()
        {
            var p = new Play();
            string o = p.Run(Kettle, "place 64 3 66", "wait 1", "help 64 3 66", "give game:firewood 1", "use 64 3 66", "empty", "ignite 64 3 66 2", "wait 1");
            Assert.Contains("> wait 1\n> help", o);   // nothing drawn while cold
            // The help lists three right-click actions: resin, firewood and tipping.
            Assert.Contains("right: Add resin [16x Resin]\n  right: Add firewood [1x Firewood]\n  right: Tip over (when hot)", o);
            // One second after lighting, the client draws flame particles.
            Assert.Matches(@"ignite: IgniteNow\n> wait 1\n\[client drew\] particles \d+", o);
        }

        [Fact]
        public void ClaimByAnotherRefusesUse()
        {
            var p = new Play();
            // Player2 claims the area around the kettle, so player1's use is refused and no resin
            // goes in.
            string o = p.Run(Kettle, "place 64 3 66", "as player2", "claim 60 0 60 70 10 70", "as player1", "give game:resin 5", "use 64 3 66");
            Assert.Contains("This area is claimed by someone else.", o);
            Assert.Equal(0, Pot(p).Resin);
        }
    }
}
