using System.Linq;
using UnityEngine;
using Xunit;

namespace Ziplines.Tests
{
    public class CarryTests
    {
        /// <summary>
        /// Hint line that a post's hover text ends with whenever the post can still give a rope.
        /// </summary>
        private const string Take = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take a rope to another post";

        [Fact]
        public void HoveringAPostSaysWhatItOffers()
        {
            using var game = new TestGame();
            // Rope points sit 4.495 m above a post's base, so A's is at (0, 44.5, 0) and B's at
            // (40, 36.5, 0): the span is sqrt(40² + 8²) ≈ 40.8, shown as 41 m, with an 8 m drop
            // from A.
            game.Run("wall 0 36 0 10 8 10", "post A 0 40 0", "post B 40 32 0");
            Assert.Equal("Zipline post\n" + Take, game.Run("hover A"));

            game.Run("at 1 40 1", "alt A", "at 39 32 1");
            Assert.EndsWith("] Tie the rope here (41 m)", game.Run("hover B"));
            Assert.EndsWith("] Put the rope back", game.Run("hover A"));

            game.Run("alt B");
            // Once tied, each end reports the slope from its own side: down 8 m from the higher A,
            // up 8 m from B.
            Assert.Equal("Zipline post\n[<color=yellow><b>$KEY_Use</b></color>] Ride the zipline (41 m, down 8 m)\n" + Take, game.Run("hover A"));
            Assert.Contains("Ride the zipline (41 m, up 8 m)", game.Run("hover B"));
        }

        [Fact]
        public void HoverPicksTheRopeLookedAlongAndCountsTheSlots()
        {
            using var game = new TestGame();
            // With a limit of 2, A ends up with both slots taken (to B and to C), so it must stop
            // offering a rope.
            game.Run("post A 0 32 0", "post B 20 32 0", "post C 0 32 20", "set \"1 - Rules\" \"Max ropes per post\" 2");
            game.Run("at 1 32 1", "alt A", "at 19 32 1", "alt B", "at 1 32 1", "alt A", "at 1 32 19", "alt C");

            // Looking along +x points down the A–B rope, the first one tied; looking along +z
            // picks the A–C rope.
            game.Run("at 1 32 1", "face 20 0");
            string towardB = game.Run("hover A");
            Assert.Contains("Rope 1 of 2 - look along a rope to choose it", towardB);
            Assert.Contains("All 2 rope slots are used", towardB);
            Assert.DoesNotContain("Take a rope", towardB);
            game.Run("face 0 20");
            Assert.Contains("Rope 2 of 2", game.Run("hover A"));

            // Lowering the limit to 1 switches to the singular wording for B's single rope.
            game.Run("set \"1 - Rules\" \"Max ropes per post\" 1");
            Assert.Contains("The rope slot is used", game.Run("hover B"));
        }

        [Fact]
        public void ShiftEOnAPostTakesARopeDrawnToTheHand()
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "at 2 32 0");

            Assert.Equal("Interact: True", game.Run("alt A"));

            Assert.True(RopeCarry.Active);
            // 150 m is the default rope length. The carried line starts at A's rope point, 32 +
            // 4.495 printed as 36.5.
            Assert.Equal("[TopLeft] Rope in hand (150 m) · hold $KEY_Use on nothing to drop", game.LastMessage);
            Vector3 hand = game.Player.GetComponent<VisEquipment>().m_rightHand.position;
            Assert.Contains("carried rope (0.0, 36.5, 0.0) to " + hand.ToString("F1"), game.Run("state"));
        }

        [Theory]
        [InlineData("ride", "")]
        [InlineData("attached", "[TopLeft] Get up first to take a rope")]
        [InlineData("ward 0 32 0 5", "")]
        [InlineData("set \"1 - Rules\" \"Max ropes per post\" 1", "[TopLeft] This post is full")]
        public void TakingARopeIsRefused(string situation, string message)
        {
            using var game = new TestGame();
            // Ties A–B first, so each post already holds one rope before the refusal is tried.
            game.Run("post A 0 32 0", "post B 20 32 0", "at 1 32 1", "alt A", "at 19 32 1", "alt B", "at 1 32 1", "face 20 0");
            if (situation == "ride")
            {
                game.Run("use A");
            }
            else if (situation == "attached")
            {
                game.SitOn("B");
            }
            else
            {
                game.Run(situation);
            }
            // Only messages shown by the refused take below are compared. A ward refusal and a
            // refusal while riding add no message.
            int shown = game.Messages.Length;

            Assert.Equal("Interact: False", game.Run("alt A"));

            Assert.False(RopeCarry.Active);
            Assert.Equal(message, string.Join("", game.Messages.Skip(shown)));
        }

        [Fact]
        public void ThePlayerIsWarnedOnceNearTheEndOfTheRope()
        {
            using var game = new TestGame();
            game.Run("set \"1 - Rules\" \"Max rope length\" 20", "post A 0 32 0", "at 1 32 0", "alt A");

            // The wait runs many updates near the end of the rope; the warning must still appear
            // only once.
            game.Run("at 12 32 0", "wait 1");

            Assert.Single(game.Messages, "[TopLeft] Rope almost out: 7 m left");
        }

        [Fact]
        public void WalkingPastTheRopesLengthDropsIt()
        {
            using var game = new TestGame();
            game.Run("set \"1 - Rules\" \"Max rope length\" 20", "post A 0 32 0", "at 1 32 0", "alt A");

            // The rope holds at 20 m and is gone at 21 m, so the drop point lies between those two
            // steps.
            game.Run("at 20 32 0");
            Assert.True(RopeCarry.Active);
            game.Run("at 21 32 0");

            Assert.False(RopeCarry.Active);
            Assert.Equal("[TopLeft] The rope ran out (20 m)", game.LastMessage);
            Assert.DoesNotContain("carried rope", game.Run("state"));
        }

        [Theory]
        [InlineData("kill", null)]
        [InlineData("teleport", "The rope slipped back (no ropes through portals)")]
        [InlineData("destroy A", "Rope dropped: its post is gone")]
        [InlineData("vanish A", "Rope dropped: its post is gone")]
        [InlineData("sit", null)]
        [InlineData("at 5 32 0|hold Use 1.1", null)]
        public void TheCarriedRopeDropsWithItsMessage(string what, string brief)
        {
            using var game = new TestGame();
            // The short wait lets the new carry settle before the situation that should end it.
            game.Run("post A 0 32 0", "post B 20 32 0", "at 5 32 0", "alt A", "wait 0.1");
            if (what == "sit")
            {
                game.SitOn("B");
            }
            else
            {
                game.Run(what.Split('|'));
            }
            // One more update so the carry notices the change and applies its verdict.
            game.Run("wait 0.02");

            Assert.False(RopeCarry.Active);
            // Only "Rope in hand" was shown before; a drop without a brief text adds nothing.
            Assert.Equal(brief == null ? 1 : 2, game.Messages.Length);
            // "[TopLeft] " is 10 characters, and "Rope in hand" is 12. When no brief text is
            // expected, the last message is still the pickup one.
            Assert.Equal(brief == null ? "Rope in hand" : brief, game.LastMessage.Substring(10, brief == null ? 12 : brief.Length));
        }

        [Fact]
        public void HoldingUseLooksAtNothingAndForASecondBeforeTheRopeGoes()
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "at 5 32 0", "alt A");

            // A hold under one second does not drop the rope. The following hold is spent looking
            // at post A, which is not "nothing", so the rope stays too.
            game.Run("hold Use 0.9", "wait 0.1", "hover A", "hold Use 1.1");
            Assert.True(RopeCarry.Active);

            // Messages set to All makes the centre-screen text appear for a deliberate let-go.
            game.Run("set \"3 - Look and feel\" \"Messages\" All", "at 5 32 0", "hold Use 1.1");
            Assert.False(RopeCarry.Active);
            Assert.Equal("[Center] You let go of the rope and it slipped back to the post", game.LastMessage);
        }

        [Fact]
        public void ShiftEOnItsOwnPostPutsTheRopeBack()
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "at 5 32 0", "alt A", "at 1 32 1");

            Assert.Equal("Interact: True", game.Run("alt A"));

            Assert.False(RopeCarry.Active);
            Assert.Equal("[TopLeft] Rope put back", game.LastMessage);
        }

        [Fact]
        public void ShiftEOnAnotherPostTiesTheRope()
        {
            using var game = new TestGame();
            game.TiedPosts();

            Assert.False(RopeCarry.Active);
            Assert.Equal("[TopLeft] Zipline ready: 41 m", game.LastMessage);
            ZiplineRope rope = Object.FindObjectsOfType<ZiplineRope>().Single();
            ZDO zdo = rope.GetComponent<ZNetView>().GetZDO();
            // The stored ends must match the anchors' rope points exactly; 0.02 is the sag used
            // when none is set.
            Assert.Equal(game.Anchor("A").RopePoint, zdo.GetVec3(ZiplineRope.KeyA, Vector3.zero));
            Assert.Equal(game.Anchor("B").RopePoint, zdo.GetVec3(ZiplineRope.KeyB, Vector3.zero));
            Assert.Equal(0.02f, zdo.GetFloat(ZiplineRope.KeySag));
            LineRenderer line = rope.GetComponent<LineRenderer>();
            Assert.True(line.enabled);
            Assert.Equal(40, line.positionCount);
            // With 40 points indexed 0..39, t = 0.5 falls between points 19 and 20, so their mean
            // must match the path's midpoint height to one decimal.
            Assert.Equal(rope.Path.PointT(0.5f).y, (line.GetPosition(19).y + line.GetPosition(20).y) / 2f, 1);
        }

        [Theory]
        [InlineData("post C 2 32 0", "Too close to the other post")]
        [InlineData("set \"1 - Rules\" \"Max rope length\" 19", "Too far: 20 m (the rope is 19 m long)")]
        [InlineData("post C 4 40 0", "Too steep (63°, max 60°)")]
        [InlineData("post C 0 32 20|set \"1 - Rules\" \"Max ropes per post\" 1|at 1 32 19|alt C|at 19 32 1|alt B|at 1 32 19|alt C", "This post has no free rope slots")]
        [InlineData("post C 0 32 20|set \"1 - Rules\" \"Max ropes per post\" 2|at 1 32 19|alt C|at 1 32 1|alt A|at 1 32 19|alt C|at 1 32 1|alt A|set \"1 - Rules\" \"Max ropes per post\" 1", "The post you took this rope from has no free rope slots any more")]
        [InlineData("at 19 32 1|alt B|at 1 32 1|alt A", "These posts are already connected")]
        [InlineData("set \"1 - Rules\" \"Rope sag\" 0.1", "Too low: a rider would hit the ground 9 m along. Raise one end.")]
        [InlineData("move A 0 27 0|move B 20 27 0|ground 25", "Too low: a rider would drag through the water 4 m along")]
        [InlineData("wall 10 34 0 1 4 4", "Blocked by a building piece (stone_wall) 10 m along")]
        public void TyingARopeIsRefusedWithTheReason(string situation, string reason)
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "post B 20 32 0");
            game.Run(situation.Split('|'));
            // C is the target only when the case adds post C without tying anything to it; every
            // other case ties to B.
            string target = situation.StartsWith("post C") && !situation.Contains("alt") ? "C" : "B";
            game.Run("at 1 32 1", "alt A", target == "B" ? "at 19 32 1" : "at 3 32 1");

            Assert.Equal("Interact: False", game.Run("alt " + target));

            Assert.Equal("[TopLeft] " + reason, game.LastMessage);
            Assert.True(RopeCarry.Active);
        }

        [Fact]
        public void ALargerSagFailsWhereATightRopePasses()
        {
            using var game = new TestGame();
            var a = new Vector3(0f, 36.5f, 0f);
            var b = new Vector3(20f, 36.5f, 0f);

            // Both rope points sit at 36.5, and only the larger sag lets the rope sink into the
            // ground 9 m along. The returned reason is lowercase; the shown message starts with a
            // capital.
            Assert.True(ZiplineAnchor.Fits(a, b, 0.02f, out _));
            Assert.False(ZiplineAnchor.Fits(a, b, 0.1f, out string problem));
            Assert.Equal("too low: a rider would hit the ground 9 m along. raise one end.", problem);
        }

        [Fact]
        public void AWardAtTheTargetRefusesTheTieAfterTheRopeRules()
        {
            using var game = new TestGame();
            // C, 3 m from A, fails a rope rule before its ward is checked. B passes the rope
            // rules, and its ward refuses silently, so the last message is still the one from C.
            game.Run("post A 0 32 0", "post B 20 32 0", "post C 3 32 0", "ward 20 32 0 5", "ward 3 32 0 1", "at 1 32 1", "alt A", "at 4 32 1");

            Assert.Equal("Interact: False", game.Run("alt C"));
            Assert.Equal("[TopLeft] Too close to the other post", game.LastMessage);
            game.Run("at 19 32 1");
            Assert.Equal("Interact: False", game.Run("alt B"));
            Assert.Equal("[TopLeft] Too close to the other post", game.LastMessage);
            Assert.Empty(Object.FindObjectsOfType<ZiplineRope>());
        }

        // The rules alone: every verdict, and the order between them.
        [Theory]
        [InlineData("", "NoPlayer")]
        [InlineData("player dead teleporting", "Dead")]
        [InlineData("player teleporting destroyed", "Teleported")]
        [InlineData("player destroyed far", "SourceGone")]
        [InlineData("player removed far", "SourceGone")]
        [InlineData("player far attached", "TooFar")]
        [InlineData("player nan", "TooFar")]
        [InlineData("player attached letgo", "Attached")]
        [InlineData("player letgo checked loaded moved", "LetGo")]
        [InlineData("player checked loaded moved", "SourceMoved")]
        [InlineData("player loaded moved", "Keep")]
        [InlineData("player checked ready misses2", "SourceGone")]
        [InlineData("player checked ready misses1", "Keep")]
        [InlineData("player checked misses2", "Keep")]
        [InlineData("player checked ready misses2 anchor", "Keep")]
        [InlineData("player ready misses2", "Keep")]
        public void JudgeEndsTheCarryForTheFirstRuleThatHolds(string readings, string verdict)
        {
            // Each word switches one reading on. The cases show the order: player, death,
            // teleport, source gone, distance, attachment, let-go, source moved, and finally
            // repeated misses.
            var words = readings.Split(' ');
            var s = new RopeCarry.Snapshot
            {
                HasPlayer = words.Contains("player"),
                Dead = words.Contains("dead"),
                Teleporting = words.Contains("teleporting"),
                SourceDestroyed = words.Contains("destroyed"),
                SourceRemoved = words.Contains("removed"),
                MaxLength = 60f,
                Distance = words.Contains("nan") ? float.NaN : words.Contains("far") ? 61.1f : 61f,
                Attached = words.Contains("attached"),
                LetGo = words.Contains("letgo"),
                SourceChecked = words.Contains("checked"),
                SourceLoaded = words.Contains("loaded"),
                SourceMoved = words.Contains("moved"),
                AreaReady = words.Contains("ready"),
                AnchorAtPoint = words.Contains("anchor"),
                MissesInARow = words.Contains("misses2") ? 2 : words.Contains("misses1") ? 1 : 0,
            };

            Assert.Equal(verdict, RopeCarry.Judge(s).ToString());
        }
    }
}
