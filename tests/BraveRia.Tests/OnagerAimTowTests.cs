/*
 * These tests play the onager through a fresh host session each, with entity 2 spawned by Spawn.
 * They aim it either by player script commands or by raw OnagerAimMsg packets, and check the
 * effect on the server and client copies of the entity. Yaw is read in radians from the entity or
 * from its "lhoTYaw" attribute and folded to degrees, so expected values are compared in the range
 * 0–360. Landing points are parsed from the host's "crusher-impact1" output and compared with
 * where the player's look meets the ground. Towing is checked by teleporting the player and
 * reading the engine's position, yaw, roll frame and the player's walk speed.
 */
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace BraveRia.Tests
{
    /// <summary>Onager aiming (O6), wheels and towing (O11) and its client side (O14), played through the host.</summary>
    [Collection("host")]
    public class OnagerAimTowTests
    {
        // Entity 2 at 64 3 68, yaw 0: it throws toward -Z and its tow hitch is at 64 71.1; player1 stands at 64 3 64.
        const string Spawn = "spawn lhinsignia:onager 64 3 68 0";
        /// <summary>
        /// The first interact starts winding. The second, 4.5 s later with a stone shot in hand,
        /// loads it, and the client test below sees the same timing with a boulder.
        /// </summary>
        static readonly string[] WindAndLoad = { "interact 2", "wait 4.5", "give lorrivel:onagershot-stone", "interact 2" };

        /// <summary>
        /// The server and client copies of entity 2. The client one is compared against the server
        /// one to see the eased yaw.
        /// </summary>
        static Entity Server(Play p) => p.Game.Server.WorldImpl.GetEntityById(2);
        static Entity Client(Play p) => p.Game.Client.WorldImpl.GetEntityById(2);
        /// <summary>
        /// Folds any angle into 0–360, so the -90° sent below reads back as 270.
        /// </summary>
        static float Deg(float rad) => GameMath.Mod(rad * GameMath.RAD2DEG, 360f);

        /// <summary>
        /// Sends a fixed speed of 20 and converts the yaw to radians. It skips the player's aiming
        /// controls, so the server's throttling, range and crew checks can be hit directly.
        /// </summary>
        static void Send(Play p, float yawDeg, bool fire = false) => p.Game.Client.Channels[OnagerSystem.Channel]
            .SendPacket(new OnagerAimMsg { EntityId = 2, Yaw = yawDeg * GameMath.DEG2RAD, Speed = 20, Fire = fire });

        /// <summary>
        /// Escapes the text so punctuation in a message counts literally.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>Where a look from player1's eye (64 4.6 64) meets the ground (y 3), and where the stone landed.</summary>
        static void AssertLandsNear(string output, float yawDeg, float pitchDeg)
        {
            // 1.6 is the eye's height over the ground, 4.6 − 3. For pitch 4°, d = 1.6 / 0.0699 ≈
            // 22.9, and yaw 30° gives x ≈ 64 + 11.4 = 75.4 and z ≈ 64 + 19.8 = 83.8, the cell
            // fortified in the first aim test.
            double d = 1.6 / Math.Tan(pitchDeg * GameMath.DEG2RAD);
            // Takes the first and third numbers of the impact line, x and z, and ignores the
            // height.
            var m = Regex.Match(output, @"crusher-impact1 at ([\d.]+) [\d.]+ ([\d.]+)");
            Assert.True(m.Success, output);
            Assert.InRange(double.Parse(m.Groups[1].Value) - (64 + d * Math.Sin(yawDeg * GameMath.DEG2RAD)), -1.5, 1.5);
            Assert.InRange(double.Parse(m.Groups[2].Value) - (64 + d * Math.Cos(yawDeg * GameMath.DEG2RAD)), -1.5, 1.5);
        }

        [Fact]
        public void Aim_TurnsTheEngineAndTheStoneLandsNearEachTarget()
        {
            var p = new Play();
            // The fortified block goes where the first aim's look meets the ground, so the stone's
            // circle covers it.
            p.Run(Spawn, "break 76 2 83", "give lhinsignia:fortifyblueprint-50", "craft lhinsignia:fortifyblueprint-50 game:rock-granite", "place 76 2 83");
            p.Run(WindAndLoad);
            // Shift-right-clicking while facing the engine starts aiming. The look then sets the
            // target, and 7 s give the engine time to turn.
            string o = p.Run("face 64 4 68", "mouse right shift", "look 30 4", "wait 7");
            Assert.Contains("[client chat] Aiming the onager", o);
            // the stone's 2.5 circle covers 21 ground cells; the fortified block at 76 2 83 in it is added again
            Assert.Matches(@"particles \d+; highlight slot 4711: 22 blocks", o);
            // From the engine at 64 68 to the ground point 75.4 83.8, atan2(dx, dz) = atan2(11.4,
            // 15.8) ≈ 36°. Since yaw 0 throws toward -Z, the engine turns to 180 + 36 = 216.
            Assert.Equal(216, Deg(Server(p).Pos.Yaw), 0);
            AssertLandsNear(p.Run("mouse right", "wait 3"), 30, 4);

            p.Run(WindAndLoad);
            // No new shift-click is sent: aiming stays on after the throw, so a new look alone
            // retargets.
            p.Run("look -25 6", "wait 5");
            // The ground point is now about 57.6 77.8, so atan2(-6.4, 9.8) ≈ -33° and the yaw is
            // 180 − 33 = 147.
            Assert.Equal(147, Deg(Server(p).Pos.Yaw), 0);
            AssertLandsNear(p.Run("mouse right", "wait 3"), -25, 6);
        }

        [Fact]
        public void Aim_StopsOnShiftOrDistance_AndAStrangerIsRefused()
        {
            var p = new Play();
            // A second player interacts first and so becomes the engine's crew before the test
            // player tries to aim.
            p.Run(Spawn, "as bob", "tp 61 3 67", "interact 2", "as player1", "face 64 4 68");
            string o = p.Run("mouse right shift", "look 20 6", "wait 1");
            Assert.Contains("Another crew is working this onager", o);
            // The refused aim leaves the engine at its spawn yaw.
            Assert.Equal(0, Deg(Server(p).Pos.Yaw), 1);
            // The client's aim mode was still on after the refusal, so the next shift-click turns
            // it off.
            Assert.Contains("Stopped aiming", p.Run("mouse right shift"));
            // Standing at z 50 puts the player 18 blocks from the engine, and aiming stops within
            // 0.5 s.
            Assert.Contains("Too far from the onager, aiming stopped", p.Run("face 64 4 68", "mouse right shift", "tp 64 3 50", "wait 0.5"));
        }

        [Fact]
        public void AimPackets_AreThrottled_DenialsSpaced_RangeChecked_AndTheTurnIsStepped()
        {
            var p = new Play();
            p.Run(Spawn);
            Send(p, -90); Send(p, 30); // the same 50 ms step: only the first counts
            p.Run("wait 0.1");         // delivered after the first tick, one 1.5° step (30°/s) on the second
            Assert.Equal(270, Deg(Server(p).WatchedAttributes.GetFloat("lhoTYaw")), 1);
            // The short way from 0° to 270° is −90°, so the first step runs downward: 0 − 1.5
            // gives 358.5.
            Assert.Equal(358.5, Deg(Server(p).Pos.Yaw), 1);
            Send(p, 30); p.Run("wait 0.05");
            Assert.Equal(30, Deg(Server(p).WatchedAttributes.GetFloat("lhoTYaw")), 1);
            p.Run("tp 64 3 60"); Send(p, 60); p.Run("wait 0.1"); // 8 blocks away, beyond UseRange + 3
            Assert.Equal(30, Deg(Server(p).WatchedAttributes.GetFloat("lhoTYaw")), 1);

            p.Run("tp 64 3 64", "as bob", "tp 61 3 67", "interact 2", "as player1");
            // Two refused packets 0.1 s apart produce only one denial message.
            Send(p, 90); string o = p.Run("wait 0.1"); Send(p, 100); o += p.Run("wait 0.1");
            Assert.Equal(1, Count(o, "Another crew is working this onager"));
            // A fire request from a non-crew player is refused with the same message.
            Send(p, 0, fire: true);
            Assert.Contains("Another crew", p.Run("wait 0.1"));
            // Two seconds later a refused packet shows the message again. Through all of this the
            // stored target stays at the 30° set earlier.
            p.Run("wait 2"); Send(p, 110);
            Assert.Contains("Another crew", p.Run("wait 0.1"));
            Assert.Equal(30, Deg(Server(p).WatchedAttributes.GetFloat("lhoTYaw")), 1);
        }

        [Fact]
        public void Tow_WheelsFitted_TheEngineFollowsAndRolls_CtrlReleases()
        {
            var p = new Play();
            p.Run(Spawn);
            // Without wheels, a ctrl-interact does not start towing.
            Assert.Contains("Fit wheels before towing", p.Run("interact 2 ctrl"));
            // Interacting while holding wheels fits them, which changes the shape from skids to
            // wheel elements.
            string shape = p.Run("give lorrivel:onagerwheels", "interact 2", "wait 0.1", "shape 2");
            Assert.DoesNotContain("Skid", shape);
            Assert.Contains("WheelFL", shape);
            // Standing at 71.5, near the hitch at 71.1, a ctrl-interact starts towing, and the
            // towing player walks at 0.55.
            Assert.Contains("walkspeed 0.55", p.Run("tp 64 3 71.5", "interact 2 ctrl", "wait 0.1", "entities"));
            // walked 1.55 back from the engine's forward: roll frame 30 - 1.55 / 1.96 × 30
            Assert.Contains("roll@6.3", p.Run("tp 64 3 73", "wait 1", "anim 2"));
            // At 73 the player is 1.9 past the hitch. Less the 0.35 of slack, that pulls the
            // engine 1.55, from 68 to 69.55.
            Assert.Equal(69.55, Server(p).Pos.Z, 2);
            // Walking in a curve to the east pulls the engine sideways and swings its yaw.
            p.Run("tp 64 3 74.5", "wait 1", "tp 66 3 76", "wait 2", "tp 68 3 77", "wait 2");
            Assert.InRange(Server(p).Pos.X, 65.5, 66.5);
            Assert.InRange(Deg(Server(p).Pos.Yaw), 30, 50);
            // A second ctrl-interact ends the tow, restores the walk speed and clears the tower id
            // to 0.
            Assert.Contains("walkspeed 1", p.Run("interact 2 ctrl", "entities"));
            Assert.Equal("0", Server(p).WatchedAttributes.GetLong("lhoTower").ToString());
        }

        [Fact]
        public void Tow_KeepsSlack_StepsAtTowSpeed_StopsAtAWall_AndBreaksWhenTooFar()
        {
            var p = new Play();
            // Three stones are placed at y 4 on z 72, across the engine's path, before wheels are
            // fitted and the tow starts at 71.3.
            p.Run(Spawn, "give game:cobblestone-granite 3", "place 63 4 72", "place 64 4 72", "place 65 4 72",
                "give lorrivel:onagerwheels", "interact 2", "tp 64 3 71.3", "interact 2 ctrl", "wait 0.2");
            Assert.Equal(68, Server(p).Pos.Z, 3);          // within 0.35 of the hitch: no pull
            p.Run("tp 64 3 73.2", "wait 0.05");
            // Slack alone would put the hitch at 73.2 − 0.35 = 72.85 and the engine 3.1 ahead of
            // it at 69.75. The step limit is what keeps the engine at 68.08.
            Assert.Equal(68.08, Server(p).Pos.Z, 3);       // one step of TowSpeed 1.6 × 0.05
            string o = p.Run("wait 4");
            // An engine z of 69.02–69.1 puts its tail at 71.92–72.0, against the wall's face at
            // 72.
            Assert.InRange(Server(p).Pos.Z, 69.02, 69.1);  // the tail (2.9 back) stops short of the 2-high wall at z 72
            Assert.Contains("Something blocks the way", o);
            // At z 77 the player is too far from the hitch, so the tow ends and the walk speed
            // returns to 1.
            Assert.Contains("The tow rope slipped", p.Run("tp 64 3 77", "wait 0.1"));
            Assert.Contains("walkspeed 1", p.Run("entities"));
        }

        [Fact]
        public void Client_EasesYaw_AnimatesWindLaunchTension_PosesCrew_AndShowsTheLoadedSling()
        {
            var p = new Play();
            // Interacting with no shot in hand starts winding, which shows both on the engine's
            // animations and on the player (entity 1).
            p.Run(Spawn, "interact 2");
            Assert.Matches(@"wind@1\d\.\d, tension@17\.7", p.Run("wait 1", "anim 2"));
            Assert.Contains("bladegrinding", p.Run("anim 1"));
            Assert.Matches(@"wind@4\d\.\d", p.Run("wait 1", "anim 2"));
            // After 4.5 s of winding in all, a boulder is loaded. The player's grinding pose gives
            // way to a placing pose, and the sling shows the boulder.
            p.Run("wait 2.5", "give lorrivel:onagershot-boulder", "interact 2");
            Assert.DoesNotContain("bladegrinding", p.Run("anim 1"));
            Assert.Contains("twohandplaceblock", p.Run("wait 0.1", "anim 1"));
            string shape = p.Run("shape 2");
            Assert.Contains("SlingBoulder", shape);
            Assert.DoesNotContain("SlingStone", shape);

            // The turn toward 330° runs at 30°/s, so the server is near 345° after 0.5 s. The
            // formula gives 7.35 / 15.65 × 30 ≈ 14.09.
            Send(p, -30); p.Run("wait 0.5");           // speed 20 → tension (20 - 12.65) / 15.65 × 30
            // Because the turn runs downward, a client lagging behind reads a larger angle, so the
            // difference is positive.
            float lag = Deg(Client(p).Pos.Yaw) - Deg(Server(p).Pos.Yaw);
            Assert.InRange(lag, 0.1f, 1.6f);           // the client eases behind the turning server
            Assert.Contains("tension@14.1", p.Run("anim 2"));
            p.Run("wait 2");
            // Once the turn has ended, the client catches up to two decimal places.
            Assert.Equal(Deg(Server(p).Pos.Yaw), Deg(Client(p).Pos.Yaw), 2);

            // Interacting with a wound, loaded engine throws. Half a second later no sling load
            // shows in the shape.
            Assert.Matches(@"launch@\d", p.Run("interact 2", "wait 0.2", "anim 2"));
            Assert.DoesNotContain("Sling", p.Run("wait 0.5", "shape 2"));
        }
    }
}
