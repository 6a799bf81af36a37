/*
 * Tests that drive the example host through text commands and check what happens to zipline ropes,
 * riders, pulley wheels and the logout point. Each test builds its own world with a TestGame
 * inside a using block. Dispose tears that world down and stops any rope being carried, so every
 * test starts clean. TiedPosts puts up two posts with a rope between them, and RideFromA puts the
 * player on that rope. The tests then read back the live rope objects in the scene, the output of
 * the "state" and "save" commands, the last message shown and the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Ziplines.Tests
{
    public class UpkeepTests
    {
        /// <summary>
        /// Finds every live ZiplineRope in the scene, so a rope that has been taken down no longer
        /// counts.
        /// </summary>
        private static ZiplineRope[] Ropes() => Object.FindObjectsOfType<ZiplineRope>();

        [Fact]
        public void ARopeIsDrawnFromItsEndsAndComesDownOnTheThirdCheckWithoutItsPost()
        {
            using var game = new TestGame();
            game.TiedPosts();
            ZiplineRope rope = Ropes().Single();
            LineRenderer line = rope.GetComponent<LineRenderer>();
            for (int i = 0; i < 40; i++)
            {
                // The line has 40 points, and point i sits at fraction i/39 along the rope's path:
                // point 0 is at t = 0 and point 39 at t = 1, so both ends are drawn.
                Assert.Equal(rope.Path.PointT(i / 39f), line.GetPosition(i));
            }
            game.Run("set \"3 - Look and feel\" \"Rope thickness\" 0.1");
            Assert.Equal(0.1f, line.widthMultiplier);

            // The rope still stands 12.5 s after B vanishes and is gone by 13.5 s.
            game.Run("vanish B", "wait 12.5");
            Assert.Single(Ropes());
            game.Run("wait 1");
            Assert.Empty(Ropes());
            Assert.Contains("Taking down a zipline rope whose post is gone.", game.Log);
        }

        [Fact]
        public void ARiderOnARopeThatCameDownIsDropped()
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.RideFromA();
            game.Run("wait 0.5");

            // Waiting 0.6 s after B is destroyed gives the rope time to come down and drop the
            // rider.
            game.Run("destroy B", "wait 0.6");

            Assert.Empty(Ropes());
            Assert.Null(ZiplineRider.Current);
            Assert.False(game.Player.IsAttached());
            Assert.Equal("[TopLeft] The rope came down", game.LastMessage);
        }

        [Fact]
        public void AMovedPostTakesItsRopeEndAlong()
        {
            using var game = new TestGame();
            game.TiedPosts();

            game.Run("move B 40 32 3", "wait 0.6");

            // Each rope end sits 4.5 m above its post (40 + 4.5 = 44.5, 32 + 4.5 = 36.5). The
            // rope's position is halfway between the ends in x and z (20 and 1.5) and just under
            // their mean height of 40.5.
            Assert.Contains("rope (0.0, 44.5, 0.0) to (40.0, 36.5, 3.0)", game.Run("state"));
            Assert.Equal("(20.00, 40.49, 1.50)", Ropes().Single().transform.position.ToString("F2"));
        }

        [Theory]
        [InlineData("at 20 32 0|move B 2 40 0", "too close to the other post")]
        [InlineData("at 20 32 0|move B 2 48 0", "too steep (76°)")]
        [InlineData("at 20 32 0|move B 40 29 0", "too low: a rider would hit the ground 4 m along. raise one end.")]
        [InlineData("at 20 32 0|wall 20 38 0 1 6 4|move B 40 32 1", "blocked by a building piece (stone_wall) 20 m along")]
        [InlineData("at 39 32 1|move B 200 32 0", "too far (200 m, the rope is 150 m)")]
        public void AMovedPostsRopeThatNoLongerFitsIsTakenDown(string commands, string problem)
        {
            using var game = new TestGame();
            game.TiedPosts();

            // The player is placed first, then B is moved; the commands are split on '|' into
            // separate host commands. In the 200 m case B ends up farther than 40 m from the
            // player, so the last message is still the one shown when the rope was tied.
            game.Run(commands.Split('|'));
            game.Run("wait 0.6");

            Assert.Empty(Ropes());
            Assert.Contains("A moved zipline post's rope no longer fits and was taken down: " + problem + " (rope sag 0.020)", game.Log);
            // Only a player within 40 m of the post is told.
            Assert.Equal(commands.Contains("200") ? "[TopLeft] Zipline ready: 41 m" : "[TopLeft] Rope taken down: " + problem, game.LastMessage);
        }

        [Fact]
        public void ARopeCarriedFromAMovedPostFollowsIt()
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "at 5 32 0", "alt A");

            game.Host.Post("A").transform.position = new Vector3(0f, 32f, 2f);
            // The post is moved through its transform directly, so its redecorate hook is called
            // by hand. The rope being carried from A then has to follow it to z = 2.
            game.Anchor("A").OnRedecorateAfter(null);
            game.Run("wait 0.5");

            Assert.True(RopeCarry.Active);
            Assert.Contains("carried rope (0.0, 36.5, 2.0) to", game.Run("state"));
        }

        [Fact]
        public void ADestroyedPostTakesItsRopesAndTheRopeCarriedFromItDown()
        {
            using var game = new TestGame();
            game.TiedPosts();
            // A second "alt B" makes the player carry a rope from B as well, so destroying B must
            // take down both ropes.
            game.Run("alt B");

            game.Run("destroy B");

            Assert.Empty(Ropes());
            Assert.False(RopeCarry.Active);
            Assert.Equal("[TopLeft] Rope dropped: its post is gone", game.LastMessage);
        }

        [Fact]
        public void ThePulleyWheelTurnsTowardItsRopeOrThePlayerCarryingOne()
        {
            using var game = new TestGame();
            game.TiedPosts();
            string state = game.Run("wait 0.5", "state");
            // Negative zeros are turned into positive ones so the text matches. A's wheel faces +x
            // toward B, and B's faces -x toward A.
            Assert.Contains("A wheel (1.00, 0.00, 0.00)", state.Replace("-0.00", "0.00"));
            Assert.Contains("B wheel (-1.00, 0.00, 0.00)", state.Replace("-0.00", "0.00"));

            // While carrying a rope from B, the player stands 20 m off in z, and the wheel must
            // turn toward them.
            game.Run("alt B", "at 40 32 20", "wait 0.6");

            Assert.True(game.Host.Post("B").transform.Find("sylero_zipline_gear").forward.z > 0.99f);
        }

        [Theory]
        [InlineData("wait 0.5", "(-1.2, 40.0, 0.0)", "the ground by the post you set off from")]
        [InlineData("wait 3.5", "(41.2, 32.0, 0.0)", "the ground by the post you were riding to")]
        [InlineData("vanish A|wait 0.5", "(41.2, 32.0, 0.0)", "the ground by the post you were riding to")]
        [InlineData("vanish A|vanish B|wait 2", "under", "the ground under the rope (neither post is loaded)")]
        [InlineData("set \"4 - Controls\" \"Log back in on the ground\" false|wait 0.5", "hang", "Log back in on the ground is off")]
        public void SavingWhileRidingPutsTheLogoutPointOnTheGroundByAPost(string commands, string point, string where)
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.RideFromA();
            game.Run(commands.Split('|'));
            Vector3 hanging = game.Player.transform.position;

            string saved = game.Run("save");

            // "under" means ground height 32 directly below the hanging point. "hang" means the
            // hanging point itself. Any other value is the expected point as written.
            string expected = point == "under" ? new Vector3(hanging.x, 32f, hanging.z).ToString("F1") : point == "hang" ? hanging.ToString("F1") : point;
            Assert.Equal("logout point " + expected, saved);
            Assert.Contains("Saved while riding a zipline: ", game.Log);
            Assert.Contains(where, game.Log);
        }

        [Theory]
        [InlineData("Off", null)]
        [InlineData("Short", "[TopLeft] Rope put back")]
        [InlineData("All", "[Center] You put the rope back")]
        public void MessagesAreShownAsTheSettingSays(string level, string last)
        {
            using var game = new TestGame();
            // The first "alt A" picks a rope up and the second puts it back. Each step shows one
            // message, except when messages are set to Off.
            game.Run("set \"3 - Look and feel\" \"Messages\" " + level, "post A 0 32 0", "at 1 32 1", "alt A", "alt A");

            Assert.Equal(last, game.LastMessage);
            Assert.Equal(last == null ? 0 : 2, game.Messages.Length);
        }
    }
}
