/*
 * Checks the zipline post that the plug-in adds to the hammer table and the networked rope prefab.
 * The tests cover building the post from a vanilla pole, skipping it when no pole exists, and how
 * its cost follows the "Post recipe" setting, whether set locally or received from the host.
 * PostPrefab finds the post by name in the hammer table, and Cost renders its requirements as
 * "Item amount" pairs for the cost tests to compare.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Ziplines.Tests
{
    public class PostTests
    {
        /// <summary>
        /// Single fails the test if the post is missing or registered twice, and the null check
        /// skips empty slots in the table.
        /// </summary>
        private static GameObject PostPrefab() =>
            PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Single(p => p != null && p.name == ZiplinesPlugin.PostPrefabName);

        private static string Cost() =>
            string.Join(", ", PostPrefab().GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        [Fact]
        public void ThePostIsAHammerPieceBuiltOnTheLogPoleAndTheRopeIsNetworked()
        {
            using var game = new TestGame();

            GameObject post = PostPrefab();
            Piece piece = post.GetComponent<Piece>();
            Assert.Equal("Zipline post", piece.m_name);
            // A 4-pixel-wide texture tells the generated icon apart from any icon taken over from
            // the pole.
            Assert.Equal(4, piece.m_icon.texture.width);
            Assert.Equal("wood_pole", post.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.False(post.GetComponent<WearNTear>().m_supports);
            Transform gear = post.transform.Find("sylero_zipline_gear");
            foreach (string part in new[] { "cap", "cheek_left", "cheek_right", "wheel", "axle", "coil_0", "coil_1", "coil_2" })
            {
                Assert.NotNull(gear.Find(part));
            }
            // The rope hangs from this local point, so every rope end sits this far above the
            // post's origin.
            Assert.Equal(new Vector3(0f, 4.495f, 0f), post.GetComponent<ZiplineAnchor>().m_localRopePoint);

            GameObject rope = ZNetScene.instance.GetPrefab(ZiplinesPlugin.RopePrefabName);
            Assert.True(rope.GetComponent<ZNetView>().m_persistent && rope.GetComponent<ZNetView>().m_distant);
            Assert.NotNull(rope.GetComponent<ZiplineRope>());
            // The log rounds the point to two decimals, so 4.495 appears as 4.49.
            Assert.Contains("Zipline post built from wood_pole_log_4; rope point at (0.00, 4.49, 0.00)", game.Log);

            // The rope point is the post position plus the local point, so a post at height 32
            // gives 32 + 4.495, shown as 36.49.
            Assert.Equal("A rope point (3.00, 36.49, 0.00)", game.Run("post A 3 32 0"));
        }

        [Fact]
        public void ThePostIsBuiltFromTheNextPoleTheGameHasAndWithoutOneNotAtAll()
        {
            using var game = new TestGame();
            GameObject pole = ZNetScene.instance.GetPrefab("wood_pole_log_4");

            // BepInEx loads the plug-in again into a game that only has the last of the poles.
            pole.name = "wood_pole2";
            // Adding a new ZiplinesPlugin and raising VanillaPrefabsAvailable runs the load again,
            // so the post is rebuilt from whichever pole the scene now holds.
            new GameObject("BepInEx_Manager").AddComponent<ZiplinesPlugin>();
            PrefabManager.VanillaPrefabsAvailable();
            Assert.Contains("Zipline post built from wood_pole2", game.Log);

            // With the renamed pole removed, the scene has no pole left to build from.
            ZNetScene.instance.m_prefabs.Remove(pole);
            new GameObject("BepInEx_Manager").AddComponent<ZiplinesPlugin>();
            PrefabManager.VanillaPrefabsAvailable();
            Assert.Contains("[Error  :  Ziplines] Could not find a vanilla pole to build the zipline post from. The post is not added.", game.Log);
            // Registering the pieces after the failed build must not bring the post back into the
            // hammer table.
            PieceManager.ItemsAvailable();
            Assert.Equal(2, PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Count);
        }

        [Fact]
        public void ThePostCostFollowsTheSettingAndIsLoggedOncePerNewCost()
        {
            using var game = new TestGame();
            // This is the cost before any recipe setting is changed.
            Assert.Equal("Wood 8, LeatherScraps 4, Iron 2", Cost());

            // Setting the recipe from the console changes the cost of the existing post at once,
            // and the order of the items follows the recipe.
            game.Run("set \"1 - Rules\" \"Post recipe\" \"Iron:5,Wood:1\"");
            Assert.Equal("Iron 5, Wood 1", Cost());
            // Registering the pieces again sets the same cost again, which is not logged again.
            PieceManager.ItemsAvailable();
            Assert.Equal("Iron 5, Wood 1", Cost());
            // Only one log line for the new cost may exist, even after the second registration.
            Assert.Single(Regex.Matches(game.Log, "Zipline post cost: Iron 5, Wood 1"));
        }

        [Theory]
        [InlineData("Wood:3, Iron:x,Stone,LeatherScraps:0,Iron:2:1, Iron : 2 ", "Wood 3, Iron 2", null)]
        [InlineData("Bogus:2,Wood:1", "Wood 1", "Bogus")]
        [InlineData("Bogus:3", "Wood 8", "Bogus")]
        [InlineData("nothing usable", "Wood 8", null)]
        public void TheRecipeSkipsBadPartsLeavesOutUnknownItemsAndFallsBackToWood(string recipe, string cost, string unknown)
        {
            using var game = new TestGame();

            game.Run("set \"1 - Rules\" \"Post recipe\" \"" + recipe + "\"");

            Assert.Equal(cost, Cost());
            if (unknown != null)
            {
                Assert.Contains("Post recipe: there is no item called \"" + unknown + "\", so it is left out.", game.Log);
            }
        }

        [Fact]
        public void TheHostsRecipeArrivesWhileAnOwnSettingSentAlongIsIgnored()
        {
            using var game = new TestGame();

            // One sync message carries a host rule and a per-player setting together, and only the
            // host rule is applied.
            game.Run("sync \"1 - Rules\" \"Post recipe\" \"Iron:7\" \"3 - Look and feel\" \"Rope thickness\" 0.1");

            Assert.Equal("Iron 7", Cost());
            // The rope thickness keeps its local value despite the 0.1 sent along.
            Assert.Equal(0.05f, ZiplinesPlugin.RopeWidth.Value);
            // The same recipe arriving again changes no setting; the arrival itself sets the cost.
            PostPrefab().GetComponent<Piece>().m_resources = new Piece.Requirement[0];
            game.Run("sync \"1 - Rules\" \"Post recipe\" \"Iron:7\"");
            Assert.Equal("Iron 7", Cost());
        }
    }
}
