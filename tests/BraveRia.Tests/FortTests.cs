using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Xunit;

namespace BraveRia.Tests
{
    /// <summary>
    /// Being in the "host" collection means xUnit runs these tests one at a time, never in parallel
    /// with other classes in that collection.
    /// </summary>
    [Collection("host")]
    public class FortTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with its own Play.
        /// </summary>
        readonly Play p = new Play();
        /// <summary>
        /// Looked up through the server's mod loader on every access, so it always reads the live
        /// system of this test's Play.
        /// </summary>
        FortSystem Sys => p.Game.Server.Loader.GetModSystem<FortSystem>();
        Host.World W => p.Game.Server.WorldImpl;
        static BlockPos B(int x, int y, int z) => new BlockPos(x, y, z);
        /// <summary>
        /// Sends the corner coordinates as a raw FortZonePacket on the "lhfort" channel, so the
        /// server's own checks see them with no dialog in between. The 0.1 s wait lets the server
        /// handle the packet, and the server's reply appears in the returned output.
        /// </summary>
        string Zone(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            p.Game.Client.Channels["lhfort"].SendPacket(new FortZonePacket { X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2 });
            return p.Run("wait 0.1");
        }

        [Fact]
        public void CraftedStackPlacesMarkedAndTheClientReadsItAfterSync()
        {
            // The crafted stack's description names the mark even before the block is placed.
            Assert.Contains("Fortified block, 100 HP", p.Run("give lhinsignia:fortifyblueprint-100", "craft lhinsignia:fortifyblueprint-100 game:cobblestone-granite", "held"));
            // Right after placing, info shows no mark. The same query after a 0.1 s wait shows
            // full HP, so the mark is visible only once a tick has passed.
            Assert.DoesNotContain("Fortified", p.Run("place 66 3 66", "info 66 3 66"));
            Assert.Contains("Fortified: 100/100", p.Run("wait 0.1", "info 66 3 66"));
        }

        [Fact]
        public void ZoneDialogMarksTheBox()
        {
            // The first use sets a corner. Its highlight already shows 2 blocks.
            var o = p.Run("give lhinsignia:fortifyblueprint-50", "useitem 64 2 64", "wait 0.1");
            Assert.Contains("First corner set", o);
            Assert.Contains("highlight slot 4731: 2 blocks", o);
            // After the second corner and the X+ and ↑ presses, the box spans x 64–66, y 2–3, z
            // 65–66. That is 3 × 2 × 2 = 12 cells, of which the dialog offers only 6.
            o = p.Run("useitem 65 3 65", "press X+", "press ↑", "gui");
            Assert.Contains("3 × 2 × 2", o);
            Assert.Contains("[Fortify] Fortify 6 blocks with 50 HP", o);
            // Pressing Fortify closes the dialog. After the wait, a block inside the box carries
            // the full 50 HP.
            o = p.Run("press Fortify", "wait 0.1", "info 66 2 66", "gui");
            Assert.Contains("Fortified 6 blocks with 50 HP", o);
            Assert.Contains("64, 2, 65…66, 3, 66", o);
            Assert.Contains("Fortified: 50/50", o);
            Assert.DoesNotContain("dialog", o);
            // A fresh use sets a corner, a shift-use on it resets it and clears the highlight, and
            // the next use sets a corner again. That makes two "First corner set" messages in this
            // output.
            o = p.Run("useitem 64 2 64", "useitem 64 2 64 up shift", "wait 0.1", "useitem 65 2 65");
            Assert.Contains("Corner reset", o);
            Assert.Contains("highlight slot 4731: 0 blocks", o);
            // Splitting on the phrase gives one more piece than it has occurrences.
            Assert.Equal(2, o.Split("First corner set").Length - 1);
        }

        [Fact]
        public void RamStrikesWearAMarkUntilTheBlockBreaks()
        {
            // The ram is entity 2, spawned two blocks south of the fortified block, and
            // interacting starts a strike.
            p.Run("give lhinsignia:fortifyblueprint-50", "craft lhinsignia:fortifyblueprint-50 game:cobblestone-granite", "place 64 4 59",
                "spawn lhinsignia:siegeram 64.5 3 61.5 0", "interact 2", "wait 2");
            // One strike takes 30 of the 50 HP.
            Assert.Contains("Fortified: 20/50", p.Run("info 64 4 59"));
            // The second strike asks for 30 of the remaining 20, and the block turns to air. The
            // break also writes a server audit line.
            var o = p.Run("wait 1", "interact 2", "wait 2", "block 64 4 59");
            Assert.Contains("[server audit]", o);
            Assert.Contains("64, 4, 59: game:air", o);
        }

        [Fact]
        public void BreakingAMarkedBlockDropsItsMark()
        {
            p.Run("give lhinsignia:fortifyblueprint-50", "craft lhinsignia:fortifyblueprint-50 game:cobblestone-granite", "place 66 3 66", "wait 0.1");
            // A plain stone placed where a marked block was broken shows no mark, so breaking
            // removed the stored mark.
            Assert.DoesNotContain("Fortified", p.Run("break 66 3 66", "give game:cobblestone-granite", "place 66 3 66", "wait 0.1", "info 66 3 66"));
        }

        [Fact]
        public void EverySolidBlockGetsTheBehaviour()
        {
            // Reads the behaviour list of the registered block type, not of a placed block.
            bool Has(string code) => W.GetBlock(new AssetLocation(code)).HasBehavior<BlockBehaviorLHFort>();
            Assert.True(Has("game:rock-granite") && Has("game:planks-oak") && Has("game:door-wood"));
            Assert.False(Has("game:air") || Has("game:water"));
        }

        [Fact]
        public void FortifiableSkipsAirLiquidsPlantsAndIntactMarksOfTheSameHp()
        {
            // Water goes at 10 3 10 and tall grass at 11 3 10. The three checks below test the
            // cell above the water, the water and the grass.
            p.Run("give game:water", "place 10 3 10", "give game:tallgrass", "place 11 3 10");
            Assert.False(FortZone.Fortifiable(W, Sys, B(10, 4, 10), 50));
            Assert.False(FortZone.Fortifiable(W, Sys, B(10, 3, 10), 50));
            Assert.False(FortZone.Fortifiable(W, Sys, B(11, 3, 10), 50));
            // An intact mark of the same HP makes the cell not fortifiable, while a higher HP
            // would still upgrade it.
            Sys.Mark(W, B(10, 2, 10), 50);
            Assert.False(FortZone.Fortifiable(W, Sys, B(10, 2, 10), 50));
            Assert.True(FortZone.Fortifiable(W, Sys, B(10, 2, 10), 100));
            // A 1-damage hit at the block's centre leaves it at 49/50. That mark is no longer
            // intact, so 50 HP is allowed again.
            Sys.Impact(W, new Vec3d(10.5, 2.5, 10.5), 1, 1, null);
            Assert.True(FortZone.Fortifiable(W, Sys, B(10, 2, 10), 50));
        }

        [Fact]
        public void ServerRechecksTheZone()
        {
            // No blueprint is held yet, so the server refuses before looking at the box.
            Assert.Contains("Hold a fortification blueprint", Zone(64, 2, 64, 65, 2, 65));
            p.Run("give lhinsignia:fortifyblueprint-100");
            // A 33 × 1 × 1 row and a 32 × 9 × 32 box are both refused as too big.
            Assert.Contains("too big", Zone(40, 2, 40, 72, 2, 40));
            Assert.Contains("too big", Zone(50, 0, 50, 81, 8, 81));
            Assert.Contains("too far", Zone(64, 2, 97, 64, 2, 98));
            Assert.Contains("Nothing here", Zone(64, 5, 64, 65, 6, 65));
            // Another player claims the row z 60, x 60–61, up to y 5. The 2 × 1 × 2 zone then has
            // 2 cells in the claim and 2 outside, and only the 2 outside are fortified.
            p.Run("as player2", "claim 60 0 60 61 5 60", "as player1");
            Assert.Contains("Fortified 2 blocks with 100 HP; 2 blocks are in claims", Zone(60, 2, 60, 61, 2, 61));
        }

        [Fact]
        public void DamageFallsWithDistanceAndZeroBreaks()
        {
            // All three 50 HP marks lie on one row along x. The 10 HP mark sits one block south of
            // the hit's centre block.
            Sys.MarkMany(W, new[] { B(10, 2, 10), B(13, 2, 10), B(14, 2, 10) }, 50);
            Sys.Mark(W, B(10, 2, 11), 10);
            // A 20-damage hit of radius 2.5 is centred in block 10 2 10. That block loses the full
            // 20, the block 3 to the east loses 10, the block 4 away loses nothing, and the 10 HP
            // block breaks to air (id 0).
            Sys.Impact(W, new Vec3d(10.5, 2.5, 10.5), 20, 2.5f, null);
            Assert.Equal(30, Sys.Get(W, B(10, 2, 10)).Hp, 3);
            Assert.Equal(40, Sys.Get(W, B(13, 2, 10)).Hp, 3);
            Assert.Equal(50, Sys.Get(W, B(14, 2, 10)).Hp, 3);
            Assert.Equal(0, W.GetBlock(B(10, 2, 11)).Id);
        }

        [Fact]
        public void StaleMarkReadsAsNoneAndAnImpactDeletesIt()
        {
            var pos = B(20, 2, 20);
            Sys.Mark(W, pos, 50);
            // Swapping the block in place leaves the stored mark, but Get no longer accepts it.
            W.ExchangeBlock(W.GetBlock(new AssetLocation("game:cobblestone-granite")).Id, pos);
            Assert.Null(Sys.Get(W, pos));
            Sys.Impact(W, new Vec3d(20.5, 3, 20.5), 5, 1, null);
            // The impact removes the stale entry, leaving the chunk's moddata present but zero
            // bytes long.
            Assert.Empty(W.GetChunkAtBlockPos(pos).GetModdata(FortSystem.Key));
        }

        [Fact]
        public void OneSavePerChunk()
        {
            p.Game.ToClient.Clear();
            // x 28–35 crosses the chunk border at x 32 (4 cells in each chunk of 32), so the 8
            // marks cause only one sync packet per chunk.
            Assert.Equal(8, Sys.MarkMany(W, Enumerable.Range(28, 8).Select(x => B(x, 2, 5)), 50));
            Assert.Equal(2, p.Game.ToClient.Count(m => m.ch == FortSystem.Channel));
            p.Game.ToClient.Clear();
            // A radius 2 hit at x 32 reaches marks in both chunks, and again only one packet per
            // chunk is sent.
            Sys.Impact(W, new Vec3d(32, 2.5, 5.5), 5, 2, null);
            Assert.Equal(2, p.Game.ToClient.Count(m => m.ch == FortSystem.Channel));
        }

        [Fact]
        public void NewArrayIsParsedAgain()
        {
            var pos = B(5, 2, 5);
            // This first Get may keep the parsed marks, which is what the overwrite below tests.
            Sys.Mark(W, pos, 50);
            Assert.Equal(50, Sys.Get(W, pos).Hp);
            // The key is the chunk-local index (y × 32 + z) × 32 + x. For 5 2 5 that is (64 + 5) ×
            // 32 + 5 = 2213.
            var marks = new System.Collections.Generic.Dictionary<int, FortMark> { [(2 * 32 + 5) * 32 + 5] = new FortMark { BlockId = W.GetBlock(pos).Id, Hp = 7, MaxHp = 50 } };
            W.GetChunkAtBlockPos(pos).SetModdata(FortSystem.Key, SerializerUtil.Serialize(marks));
            // Get returns the 7 HP of the new array, so replacing the moddata is not hidden by an
            // earlier read.
            Assert.Equal(7, Sys.Get(W, pos).Hp);
        }
    }
}
