/*
 * Drives touches, drags, stirs, shakes and keys through a Game and reads the slime's mesh, vertex
 * data, decorations and PlayerPrefs credits. Two tests first buy a slime by stirring until the
 * credits cover its price, and one reads a private Slimer field by reflection.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayTests {
    /// <summary>
    /// Largest vertex z; a dent pushes vertices to larger z, so the value grows when dragged and
    /// shrinks as the slime relaxes.
    /// </summary>
    static float Deepest(Slimer slimer) {
        return slimer.mesh.vertices.Max(v => v.z);
    }

    // earns the slime's price by playing, then buys and picks it in the slime list
    static void EarnAndPick(Game game, string name, int cost) {
        while (PlayerPrefs.GetInt("credits") < cost) {
            game.Stir(60);
        }
        game.Run("send OnShowSlimeSelection", "click " + name, "click BuyButton", "click " + name, "frames 1");
        Assert.Equal(name, PlayerPrefs.GetString("slimeName"));
    }

    [Fact]
    public void DragDentsTheSlimeWhichRelaxesAndEarnsCredits() {
        using (var game = new Game()) {
            Assert.Equal("_default", PlayerPrefs.GetString("slimeName", "_default"));
            float rest = Deepest(game.slimer);
            game.Run("touch 540 960", "drag 700 1100 15");
            float dented = Deepest(game.slimer);
            Assert.True(dented > rest + 0.5f, "dent " + dented + " vs " + rest);
            game.Stir(60);
            game.Run("frames 90");
            Assert.True(Deepest(game.slimer) < dented, "relaxed " + Deepest(game.slimer));

            int credits = PlayerPrefs.GetInt("credits");
            // The stored credits must show through FormatCredit and, after Restart saves
            // PlayerPrefs and builds a new Host on the same folder, still be there.
            Assert.True(credits >= 220 + 120, "credits " + credits);
            Assert.Equal(Slimer.FormatCredit(credits), Game.Find("CreditText").GetComponent<Text>().text);
            game.Restart();
            Assert.Equal(credits, PlayerPrefs.GetInt("credits"));
        }
    }

    [Fact]
    public void StickyBubbleRisesAndStaysUntilAFingerPopsIt() {
        using (var game = new Game()) {
            EarnAndPick(game, "sticky-blue", 1500);
            var slimer = game.slimer;
            Assert.True(game.RunUntil(() => slimer.vecData.Any(v => v.childBubbles != null)), "no bubble rose");
            int bubble = System.Array.FindIndex(slimer.vecData, v => v.childBubbles != null);
            // A risen bubble sits below z = -2, the opposite side from a dent.
            Assert.True(slimer.newPos[bubble].z < -2f);
            game.Run("frames 60");
            Assert.NotNull(slimer.vecData[bubble].childBubbles);

            int credits = PlayerPrefs.GetInt("credits");
            // The bubble's local vertex goes to world space and then to screen pixels;
            // InvariantCulture keeps a '.' decimal point in the touch line whatever the machine's
            // locale.
            var screen = Camera.main.WorldToScreenPoint(slimer.transform.TransformPoint(slimer.newPos[bubble]));
            game.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "touch {0} {1}", screen.x, screen.y));
            Assert.Null(slimer.vecData[bubble].childBubbles);
            Assert.False(slimer.vecData[bubble].isBubble);
            Assert.Equal(credits + 120, PlayerPrefs.GetInt("credits"));
        }
    }

    [Fact]
    public void DecorationsFollowTheSurface() {
        using (var game = new Game()) {
            EarnAndPick(game, "confetti", 4000);
            var slimer = game.slimer;
            var decorations = slimer.SlimeChildren.transform;
            Assert.Equal(150, decorations.childCount);
            var before = Enumerable.Range(0, 150).Select(i => decorations.GetChild(i).position).ToArray();
            game.Run("touch 540 960", "drag 640 1060 10");
            int moved = 0;
            for (int i = 0; i < 150; i++) {
                var position = decorations.GetChild(i).position;
                // Each decoration is matched to the vertex index it records and must stay within
                // 0.5 in x and 0.6 in z of that vertex's position after the drag.
                var vertex = slimer.newPos[slimer.children[i].v];
                Assert.True(Mathf.Abs(position.x - vertex.x) < 0.5f && Mathf.Abs(position.z - vertex.z) < 0.6f, "decoration " + i + " off the surface");
                if (Vector3.Distance(position, before[i]) > 0.05f) {
                    moved++;
                }
            }
            Assert.True(moved > 0);
        }
    }

    [Fact]
    public void ShakeKeysAndSquishSlider() {
        using (var game = new Game()) {
            // GetField gives null if the private field is renamed, and the test then fails with a
            // null reference rather than an assertion.
            var speed = typeof(Slimer).GetField("currentPhysicsSpeed", BindingFlags.Instance | BindingFlags.NonPublic);
            game.Run("send OnSquishChange 0.3", "frames 60");
            Assert.Equal(0.3f, game.slimer.physicsSpeed);
            Assert.True((float)speed.GetValue(game.slimer) < 0.35f);
            game.Run("shake");
            Assert.True((float)speed.GetValue(game.slimer) > 0.8f);

            Assert.True(Game.IsActive("DirectionalLight"));
            game.Run("key BackQuote");
            Assert.True(Game.IsActive("PointLight"));
            Assert.False(Game.IsActive("DirectionalLight"));

            Assert.False(Game.IsActive("SavePanel"));
            game.Run("key Tab");
            Assert.True(Game.IsActive("SavePanel"));
        }
    }
}
