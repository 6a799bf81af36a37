/*
 * Drives the zipline ride through a TestGame: starting and refusing rides, speed under gravity,
 * braking, pulling and crawling, letting go, mid-air grabs, the trolley and hand placement, and
 * the ride sound. Most tests tie two posts, start a ride and step frames with console commands.
 * They read the rider's speed from the rigidbody of ZiplineRider.Current and treat a null Current
 * as the end of the ride. One test checks the RopePath and RopeGrab maths directly, without a
 * game.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Ziplines.Tests
{
    public class RideTests
    {
        /// <summary>
        /// Single makes the test fail if more than one rope exists or none does.
        /// </summary>
        private static ZiplineRope Rope() => Object.FindObjectsOfType<ZiplineRope>().Single();

        // The speed along the rope, which the ride hands on to the body the player is attached to.
        private static float Speed() => ZiplineRider.Current.GetComponent<Rigidbody>().linearVelocity.magnitude;

        /// <summary>
        /// Steps the game one physics frame at a time and records the speed before each frame, so
        /// the first sample is the speed at the call.
        /// </summary>
        private static List<float> Speeds(TestGame game, float seconds)
        {
            var speeds = new List<float>();
            // The loop stops after seconds / fixedDeltaTime frames or as soon as the ride ends,
            // whichever comes first, so only riding speeds are recorded; with a 0.02 s step, 2 s
            // gives at most 100 samples.
            for (int i = 0; i < seconds / Time.fixedDeltaTime && ZiplineRider.Current != null; i++)
            {
                speeds.Add(Speed());
                Engine.RunFrame();
            }
            return speeds;
        }

        [Fact]
        public void EOnAPostRidesTheRopeToTheFarPostAndStepsOff()
        {
            using var game = new TestGame();
            game.TiedPosts();

            game.RideFromA();
            game.Run("wait 1");

            Vector3 feet = game.Player.transform.position;
            Assert.Contains("riding", game.Run("state"));
            Assert.InRange(feet.x, 3f, 10f);
            RopePath path = Rope().Path;
            // The check takes feet.x / 40 as the rope parameter and expects the feet to hang 2.3
            // below the rope point there, to two decimals.
            Assert.Equal(path.PointT(feet.x / 40f).y - 2.3f, feet.y, 2);

            game.Run("wait 15");
            Assert.Null(ZiplineRider.Current);
            Assert.False(game.Player.IsAttached());
            Assert.InRange(game.Player.transform.position.x, 40f, 43f);
            // After stepping off, the player stands past the far post at the height of 32.
            Assert.Equal(32f, game.Player.transform.position.y);
        }

        [Theory]
        [InlineData("riding", "You are already on a zipline")]
        [InlineData("carrying", "Put the rope in your hand back first")]
        [InlineData("attached", "You are already holding on to something")]
        [InlineData("swimming", "You can't reach the rope while swimming")]
        [InlineData("cart", "Let go of the cart first")]
        [InlineData("short", "This rope is too short to ride")]
        [InlineData("loose", "This rope isn't tied to anything at the other end")]
        [InlineData("dead", null)]
        public void ARideIsRefusedWithTheReason(string situation, string reason)
        {
            using var game = new TestGame();
            game.TiedPosts();
            // Every situation starts with the player at the same spot next to post A, so only the
            // listed condition differs.
            game.Run("at 1 40 1");
            ZiplineAnchor a = game.Anchor("A");
            ZiplineRope rope = Rope();
            switch (situation)
            {
                case "riding": game.Run("use A"); break;
                case "carrying": game.Run("alt B"); break;
                case "attached": game.SitOn("B"); break;
                // Raising the ground level to 25 and placing the player at that height puts them
                // in water.
                case "swimming": game.Run("ground 25", "at 1 25 1"); break;
                case "cart": new GameObject("Cart").AddComponent<Vagon>().m_attachedTo = game.Player; break;
                case "dead": game.Run("kill"); break;
                default:
                    // The extra rope has one end at A's rope point and runs 3.5 long for "short"
                    // or 10 long otherwise; its far end is tied to nothing.
                    rope = ZiplineRope.Spawn(a.RopePoint, a.RopePoint + new Vector3(0f, 0f, situation == "short" ? 3.5f : 10f));
                    game.Run("wait 0.1");
                    break;
            }

            // Every situation must be refused, and "dead" is refused with no message at all.
            Assert.False(ZiplineRider.TryStart(game.Player, a, rope, out string error));
            Assert.Equal(reason, error);
        }

        [Fact]
        public void GravitySpeedsTheRiderUpDownhillAndTheBrakeStopsThem()
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.Run("set \"2 - Riding\" \"Auto-brake at the end\" false");
            game.RideFromA();

            List<float> speeds = Speeds(game, 2f);
            // Each sample must be strictly faster than the one before it, which holds only because
            // the auto-brake was turned off above.
            Assert.True(speeds.Zip(speeds.Skip(1), (s, next) => next > s).All(faster => faster));
            game.Run("hold Backward 1");
            // One second of Backward brings the speed down to exactly zero.
            Assert.Equal(0f, Speed());
            float stopped = game.Player.transform.position.x;
            game.Run("hold Block 1");
            // Block holds the rider still, to two decimals, while the brake is held.
            Assert.Equal(stopped, game.Player.transform.position.x, 2);
            game.Run("wait 1");
            // Once nothing is held, gravity speeds the rider up again.
            Assert.True(Speed() > 1f);
        }

        [Fact]
        public void ForwardPullsUphillForStaminaAndRestsWhenItRunsOut()
        {
            using var game = new TestGame();
            game.TiedPosts();
            // Starting at B and facing back toward A puts the rider on the uphill direction, so
            // only the pull can move them.
            game.Run("at 39 32 1", "face 0 0", "use B", "hold Forward 1");

            // One second of pulling reaches a speed of 4.
            Assert.Equal(4f, Speed(), 2);
            // That second of pulling has used some stamina, leaving between 93 and 95.
            Assert.InRange(game.Player.GetStamina(), 93f, 95f);

            // Draining all stamina makes the next hold show the rider stopping instead of pulling.
            game.Player.UseStamina(100f);
            game.Run("hold Forward 2.5");
            float resting = game.Player.transform.position.x;
            game.Run("hold Forward 0.5");
            Assert.Equal(resting, game.Player.transform.position.x, 2);
            Assert.Equal("[TopLeft] Out of stamina: hold $KEY_Forward to hang on", game.LastMessage);
            // Back above three tenths of the stamina, the pull goes on.
            game.Run("hold Forward 3");
            Assert.True(game.Player.transform.position.x < resting - 1f);
        }

        [Fact]
        public void AnEncumberedRiderCannotPullAndSlidesBackToTheStart()
        {
            using var game = new TestGame();
            game.TiedPosts();
            // The encumbered flag is set directly on the player, without adding any items.
            game.Player.m_encumbered = true;
            game.Run("at 39 32 1", "face 0 0", "use B", "hold Forward 2");

            Assert.Equal("[TopLeft] Too heavy to pull yourself along", game.LastMessage);
            Assert.NotNull(ZiplineRider.Current);
            game.Run("wait 5");
            // With no pull the rider slides back downhill, and the ride ends within 5 s.
            Assert.Null(ZiplineRider.Current);
            // A rider who slides back with speed steps off out past the post.
            Assert.InRange(game.Player.transform.position.x, 40.2f, 42f);
        }

        [Fact]
        public void TheCrawlSpeedCarriesTheRiderUphill()
        {
            using var game = new TestGame();
            game.TiedPosts();
            // With a crawl speed set, the rider climbs from B with no key held.
            game.Run("set \"2 - Riding\" \"Crawl speed\" 2", "at 39 32 1", "face 0 0", "use B", "wait 3");

            Assert.Equal(2f, Speed(), 2);
            // Moving more than 5 units from the start at 39 shows the crawl climbed rather than
            // only held the rider in place.
            Assert.True(game.Player.transform.position.x < 34f);
        }

        [Theory]
        [InlineData(true, 20f, 2.9f, 3.2f)]
        [InlineData(false, 20f, 8f, 20f)]
        [InlineData(false, 5f, 4.9f, 5.01f)]
        public void TheAutoBrakeSlowsToTheArrivalSpeedAndTheSpeedIsCapped(bool autoBrake, float maxSpeed, float lowestLast, float highestLast)
        {
            using var game = new TestGame();
            // Post A stands 28 units above post B over a 60-unit run, so the ride is long and
            // steep enough to reach the cap.
            game.Run("wall 0 46 0 4 28 4", "post A 0 60 0", "post B 60 32 0", "at 1 60 1", "alt A", "at 59 32 1", "alt B");
            game.Run("set \"2 - Riding\" \"Auto-brake at the end\" " + autoBrake, "set \"2 - Riding\" \"Max speed\" " + maxSpeed);
            game.Run("at 1 60 1", "face 60 0", "use A");

            List<float> speeds = Speeds(game, 20f);

            Assert.Null(ZiplineRider.Current);
            Assert.InRange(speeds.Last(), lowestLast, highestLast);
            // No sample may exceed the cap by more than 0.001.
            Assert.True(speeds.Max() <= maxSpeed + 0.001f);
        }

        [Fact]
        public void JumpLetsGoKeepingTheSpeedAlongTheRope()
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.RideFromA();
            game.Run("wait 1.5");
            // The rope velocity is captured just before the jump so the speed after letting go can
            // be compared with it.
            Vector3 along = ZiplineRider.Current.GetComponent<Rigidbody>().linearVelocity;

            game.Run("press Jump");

            Assert.Null(ZiplineRider.Current);
            Assert.False(game.Player.IsAttached());
            // The horizontal speed along the rope carries over to the player, to one decimal.
            Assert.Equal(along.x, game.Player.GetVelocity().x, 1);
            // The jump does not lift the player; they are already falling when it ends.
            Assert.True(game.Player.GetVelocity().y < 0f);
        }

        [Fact]
        public void DistancesAndParametersAlongTheRopeAgreeAndTheClosestPointIsFound()
        {
            // The rope runs from (0, 44, 0) to (40, 36, 10), and the third argument is passed as
            // it stands.
            var path = new RopePath(new Vector3(0f, 44f, 0f), new Vector3(40f, 36f, 10f), 0.05f);
            // The distance steps by sevenths of the length, so the loop samples from 0 up to about
            // the full length.
            for (float s = 0f; s <= path.Length; s += path.Length / 7f)
            {
                // TAt and DistanceFromA must undo each other, so a distance turned into a
                // parameter and back matches to two decimals.
                Assert.Equal(s, RopeGrab.DistanceFromA(path, path.TAt(s)), 2);
            }
            // A distance past the end of the rope is clamped to end B.
            Assert.Equal(path.B, path.PointAt(path.Length + 1f));

            var near = new Vector3(13f, 39f, 4f);
            float t = RopeGrab.ClosestT(path, near);
            float closest = Vector3.Distance(near, path.PointT(t));
            // A brute-force check over 201 evenly spaced parameters, from 0 to 1: the point
            // ClosestT finds may be no farther from the target than any of them, within 0.001.
            for (int i = 0; i <= 200; i++)
            {
                Assert.True(closest <= Vector3.Distance(near, path.PointT(i / 200f)) + 0.001f);
            }
        }

        [Fact]
        public void JumpingIntoTheRopeCatchesItAndRidesOn()
        {
            using var game = new TestGame();
            game.TiedPosts();

            game.Run("jump 20 38.2 -1 0 0 3", "wait 0.5");

            // The jump must end attached to the rope within half a second.
            Assert.NotNull(ZiplineRider.Current);
            float x = game.Player.transform.position.x;
            game.Run("wait 0.5");
            // After the catch the rider keeps moving toward larger x.
            Assert.True(game.Player.transform.position.x > x);
        }

        [Theory]
        [InlineData("jump 20 34.2 -1 -4 0 3", -1)]
        [InlineData("face 40 0|set \"2 - Riding\" \"Crawl speed\" 1|jump 20 34.2 -1 0 0 3", 1)]
        [InlineData("face 0 0|set \"2 - Riding\" \"Crawl speed\" 1|jump 20 34.2 -1 0 0 3", -1)]
        [InlineData("jump 1.5 34.9 -1 0 0 3", 0)]
        [InlineData("set \"4 - Controls\" \"Grab the rope in mid-air\" false|jump 20 34.2 -1 0 0 3", 0)]
        public void AGrabGoesTheWayThePlayerMovesOrFacesAndNotNextToAPost(string commands, int direction)
        {
            using var game = new TestGame();
            game.Run("post A 0 32 0", "post B 40 32 0", "at 1 32 1", "alt A", "at 39 32 1", "alt B");

            game.Run(commands.Split('|'));
            game.Run("wait 0.3");

            // A ride must exist exactly when the row expects a direction.
            Assert.Equal(direction != 0, ZiplineRider.Current != null);
            if (direction != 0)
            {
                float x = game.Player.transform.position.x;
                game.Run("wait 0.2");
                // The sign of the x change over the next 0.2 s must equal the expected direction.
                Assert.Equal(direction, System.Math.Sign(game.Player.transform.position.x - x));
            }
        }

        [Theory]
        [InlineData("press Use")]
        [InlineData("kill")]
        public void ATrolleyHangsOverTheRiderWithTheArmsUpToTheBarUntilTheRideEnds(string end)
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.RideFromA();
            game.Run("wait 1");

            Transform trolley = Object.FindObjectsOfType<Transform>().Single(t => t.name == "sylero_zipline_trolley");
            Transform player = game.Player.transform;
            // The trolley hangs 2.3 above the player's position and points along +x, the direction
            // of this ride.
            Assert.Equal(player.position + Vector3.up * 2.3f, trolley.position);
            Assert.Equal(1f, Vector3.Dot(trolley.forward, Vector3.right), 3);
            Vector3 bar = trolley.Find("bar").position;
            // The bar sits 2 above the player's position and the strap 2.2 above it.
            Assert.Equal(player.position.y + 2f, bar.y, 2);
            Assert.Equal(player.position.y + 2.2f, trolley.Find("strap").position.y, 2);
            Transform leftHand = player.GetComponentsInChildren<Transform>().Single(t => t.name == "LeftHand");
            // The left hand must be within 0.05 of a point 0.21 to the player's left of the bar's
            // centre, which shows the arms are raised to it.
            Assert.True(Vector3.Distance(leftHand.position, bar - player.right * 0.21f) < 0.05f);

            game.Run(end);
            // The trolley is removed whether the ride ends by pressing Use or by the player's
            // death.
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "sylero_zipline_trolley");
        }

        [Fact]
        public void AnotherPlayerWhoseDataSaysRidingGetsATrolleyToo()
        {
            using var game = new TestGame();
            var other = new GameObject("Player");
            other.transform.position = new Vector3(10f, 32f, 0f);
            other.AddComponent<Rigidbody>();
            // The ZDO is taken from the new ZNetView before the Player component is added.
            ZDO zdo = other.AddComponent<ZNetView>().GetZDO();
            other.AddComponent<Player>();

            // Setting the riding flag and a hang of 2 on the ZDO alone should make a trolley
            // appear, with no ride running locally.
            zdo.Set(RideVisuals.KeyRiding, true);
            zdo.Set(RideVisuals.KeyHang, 2f);
            game.Run("wait 0.02");

            Transform trolley = Object.FindObjectsOfType<Transform>().Single(t => t.name == "sylero_zipline_trolley");
            // The trolley sits at the player's position raised by the hang value: (10, 32, 0) plus
            // 2 up gives (10, 34, 0).
            Assert.Equal(new Vector3(10f, 34f, 0f), trolley.position);
        }

        [Fact]
        public void TheRideSoundFollowsTheSpeedAndStopsWithTheRide()
        {
            using var game = new TestGame();
            game.TiedPosts();
            game.RideFromA();
            game.Run("wait 2.1");

            AudioSource audio = ZiplineRider.Current.GetComponentInChildren<AudioSource>();
            Assert.True(audio.isPlaying && audio.loop);
            // Pitch and volume are checked against the speed divided by 20; at a speed of 10, k is
            // 0.5, so the pitch is 1.05 and the volume is 0.9 × 0.7 × 0.75 = 0.4725.
            float k = Speed() / 20f;
            Assert.Equal(0.75f + 0.6f * k, audio.pitch, 2);
            Assert.Equal(0.9f * 0.7f * (0.25f + k), audio.volume, 2);
            Assert.Contains("Ride sound: sfx_grapple_pull, played by the game's sound script", game.Log);
            Assert.Contains("Ride sound after 2 s: playing at volume", game.Log);
            // Setting the volume to zero mutes the source that is already playing, without
            // restarting the ride.
            game.Run("set \"3 - Look and feel\" \"Ride sound volume\" 0");
            Assert.Equal(0f, audio.volume);

            game.Run("press Use");
            Assert.False(audio.isPlaying);
            // After the ride ends the source is destroyed, which Unity's equality reports as null.
            Assert.True(audio == null);

            // With the ride sound off, a new ride from A creates no AudioSource at all.
            game.Run("set \"3 - Look and feel\" \"Ride sound\" false", "at 1 40 1", "use A");
            Assert.Null(ZiplineRider.Current.GetComponentInChildren<AudioSource>());
        }
    }
}
