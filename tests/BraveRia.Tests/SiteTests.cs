/*
 * Drives an onager build site through scripted player commands: placing the kit, depositing
 * materials stage by stage, timed tool strikes, hit points, breaking, and the final swap to the
 * onager. Each test reads the text that Play.Run returns and asserts on messages, inventory counts
 * and entity lists. A few tests reach into the server entity to change its stage data or result.
 * The tests share the "host" collection, so xUnit runs them one at a time rather than in parallel.
 */
using Xunit;

namespace BraveRia.Tests
{
    [Collection("host")]
    public class SiteTests
    {
        // The site is entity 2 (the player is 1); the frame stage takes 4 planks and 3 saw strikes.
        static Play Site(params string[] more)
        {
            var p = new Play();
            p.Run("give lhinsignia:onagersitekit", "useitem 64 2 66 up");
            p.Run(more);
            return p;
        }

        /// <summary>
        /// Finishes the Frame stage on a fresh site: 4 planks, then three saw strikes spaced 0.4 s
        /// apart so that each strike counts.
        /// </summary>
        static readonly string[] Frame = { "give game:plank-oak 4", "interact 2", "give game:saw-iron",
            "interact 2", "wait 0.4", "interact 2", "wait 0.4", "interact 2", "wait 0.4" };
        /// <summary>
        /// Winch takes 4 firewood and 2 boards, then three hammer strikes, and assumes Frame is
        /// already done.
        /// </summary>
        static readonly string[] Winch = { "give game:firewood 4", "interact 2", "give game:plank-oak 2", "interact 2",
            "give game:hammer-iron", "interact 2", "wait 0.4", "interact 2", "wait 0.4", "interact 2", "wait 0.4" };

        /// <summary>
        /// Looks up entity 2 on the server world, where its stage data and result can be edited
        /// directly.
        /// </summary>
        static EntityOnagerSite Server(Play p) => (EntityOnagerSite)p.Game.Server.WorldImpl.GetEntityById(2);

        [Fact]
        public void KitPlacesTheSite()
        {
            var p = new Play();
            string o = p.Run("give lhinsignia:onagersitekit", "look 90 0", "useitem 64 2 66 up", "inv", "entities");
            // The site sits at the centre of the block above the clicked one, and a player looking
            // at 90 gives it yaw 270.
            Assert.Contains("2 lhinsignia:onagersite at 64.5 3 66.5 yaw 270", o);
            // The listing has no slot 0, which shows that the single kit was used up.
            Assert.DoesNotContain("slot 0", o);
        }

        [Fact]
        public void DepositsTakeOnlyWhatIsStillNeeded()
        {
            var p = Site();
            // Frame takes no firewood, so all 5 stay in the inventory while 3 of the 4 boards go
            // in.
            string o = p.Run("give game:plank-oak 3", "interact 2", "give game:firewood 5", "interact 2", "inv");
            Assert.Contains("Frame needs: Boards ×1", o);
            Assert.Contains("5x game:firewood", o);
            // Of the 10 planks only the 1 still missing is taken, which leaves 9.
            o = p.Run("give game:plank-oak 10", "interact 2", "inv", "wait 0.1", "info 2");
            Assert.Contains("Frame: all materials in place. Work it with a saw, 3 strikes.", o);
            Assert.Contains("9x game:plank-oak", o);
            Assert.Contains("✓ Boards: 4/4", o);
        }

        [Fact]
        public void OnlyTheFirstMatchingSlotIsFilled()
        {
            var p = Site(Frame);
            // Makes the Winch firewood slot accept planks as well, so planks now match two slots.
            Server(p).P.Stages[1].Materials[0].Code = "game:plank-*";
            // One interaction fills only the first matching slot. 4 of the 10 planks go to the
            // firewood slot and the boards slot stays empty.
            string o = p.Run("give game:plank-oak 10", "interact 2", "inv", "wait 0.1", "info 2");
            Assert.Contains("6x game:plank-oak", o);
            Assert.Contains("Firewood: 4/4", o);
            Assert.Contains("Boards: 0/2", o);
            // The next interaction moves on to the boards slot and takes its 2.
            o = p.Run("interact 2", "inv");
            Assert.Contains("4x game:plank-oak", o);
        }

        [Fact]
        public void StrikesNeedTheToolAndTime()
        {
            var p = Site("give game:plank-oak 4", "interact 2");
            Assert.Contains("This needs a saw", p.Run("give game:hammer-iron", "interact 2"));
            // The second strike comes with no wait and is not counted, while the one after 0.3 s
            // is. So 2 of 3 strikes land, and the saw loses 1 durability for each, going from 200
            // to 198.
            p.Run("give game:saw-iron", "interact 2", "interact 2", "wait 0.3", "interact 2", "wait 0.1");
            Assert.Contains("Sawing: 2/3", p.Run("info 2"));
            var saw = p.Game.LocalServerPlayer.InventoryManager.ActiveHotbarSlot.Itemstack;
            Assert.Equal(198, saw.Attributes.GetInt("durability"));
            // The third strike finishes Frame. The site's durability rises from 80 to 200, its
            // shape gains Frame and SkidF, and the Winch parts stay hidden.
            string o = p.Run("wait 0.3", "interact 2", "wait 0.1", "info 2", "shape 2");
            Assert.Contains("Stage 1 of 3 done. Next: Winch", o);
            Assert.Contains("Durability: 200/200", o);
            Assert.Contains("Stage 2 of 3: Winch", o);
            Assert.Contains("shape: Frame, SkidF", o);
            Assert.DoesNotContain("Winch,", o);
        }

        [Fact]
        public void StageHpGrowsByHpPerStage()
        {
            // These are two axe hits before the frame is finished. With 80 base hp, the later
            // totals imply 12 damage per hit.
            var p = Site("give game:plank-oak 4", "interact 2", "wait 1", "give game:axe-iron", "attack 2", "attack 2");
            // Skips the planks that Site already deposited and starts at the saw.
            p.Run(Frame[2..]);
            // Finishing a stage adds 120 to the current hp instead of resetting it: 80 - 24 + 120
            // = 176, then 296 after Winch.
            Assert.Contains("hp 176", p.Run("entities"));
            p.Run(Winch);
            Assert.Contains("hp 296", p.Run("entities"));
        }

        [Fact]
        public void LastStageFinishesIntoTheOnager()
        {
            var p = new Play();
            p.Run("look 90 0", "give lhinsignia:onagersitekit", "useitem 64 2 66 up");
            p.Run(Frame);
            p.Run(Winch);
            p.Run("give game:firewood 2", "interact 2", "give game:flaxtwine 4", "interact 2", "give game:axe-iron",
                "interact 2", "wait 0.4", "interact 2", "wait 0.4");
            // An unusable result code must leave the site in place at its full 440 durability and
            // report the code.
            Server(p).P.Result = "lhinsignia:nothing";
            string o = p.Run("interact 2", "wait 0.4", "entities", "info 2", "help 2");
            Assert.Contains("lhinsignia:nothing", o);
            Assert.Contains("2 lhinsignia:onagersite at 64.5 3 66.5 yaw 270", o);
            Assert.Contains("Durability: 440/440", o);
            Server(p).P.Result = "lhinsignia:onager";
            // With the real result set, the next interaction completes the onager in the site's
            // place and keeps its position and yaw.
            o = p.Run("give game:plank-oak 1", "interact 2", "wait 0.1", "entities");
            Assert.Contains("The onager is complete!", o);
            Assert.Contains("lhinsignia:onager at 64.5 3 66.5 yaw 270 alive True", o);
            Assert.DoesNotContain("onagersite", o);
        }

        [Fact]
        public void BreakingDropsTheShareOfDeposits()
        {
            var p = Site(Frame);
            // Partly fills Winch with 3 of 4 firewood and 1 of 2 boards.
            p.Run("give game:firewood 3", "interact 2", "give game:plank-oak 1", "interact 2", "give game:axe-iron");
            string o = "";
            // At 12 damage per hit, 17 hits are the fewest that take the 200 hp stage to zero,
            // since 16 hits leave 8.
            for (int i = 0; i < 17; i++)
            {
                o += p.Run("attack 2");
            }
            // The drops are a share of everything deposited, the finished Frame's boards included,
            // not the full amount.
            Assert.Contains("[drop] 2x game:plank-oak", o);
            Assert.Contains("[drop] 1x game:firewood", o);
            Assert.DoesNotContain("onagersite", p.Run("entities"));
        }

        [Fact]
        public void CreativeShiftAttackRemovesIt()
        {
            var p = Site("give game:plank-oak 4", "interact 2", "mode creative", "wait 0.1");
            // Creative mode offers a pick-up action on shift plus left click.
            Assert.Contains("left+shift: Pick up", p.Run("help 2"));
            // A shift-attack in creative removes the site outright without dropping any material.
            string o = p.Run("attack 2 shift", "wait 0.1", "entities");
            Assert.DoesNotContain("onagersite", o);
            Assert.DoesNotContain("[drop]", o);
        }

        [Fact]
        public void InfoHelpAndShapeFollowTheStage()
        {
            var p = Site("wait 0.1");
            string o = p.Run("info 2", "help 2", "shape 2");
            // A fresh site shows Frame with no boards, no strikes and the base 80 durability, and
            // its shape list is still empty.
            Assert.Contains("Stage 1 of 3: Frame\n  · Boards: 0/4\n  Sawing: 0/3\nDurability: 80/80", o);
            Assert.Contains("right: Bring Boards ×4", o);
            Assert.EndsWith("shape: ", o);
            o = p.Run("give game:plank-oak 4", "interact 2", "wait 0.1", "help 2");
            // Once the boards are in, the right-click hint switches to the tool strike and names
            // the tool it needs.
            Assert.Contains("right: Saw [1x Iron saw]", o);
        }
    }
}
