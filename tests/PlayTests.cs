using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayTests {
    static float Deepest(Slimer slimer) {
        return slimer.mesh.vertices.Max(v => v.z);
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
            Assert.True(credits >= 220 + 120, "credits " + credits);
            Assert.Equal(Slimer.FormatCredit(credits), Game.Find("CreditText").GetComponent<Text>().text);
            game.Restart();
            Assert.Equal(credits, PlayerPrefs.GetInt("credits"));
        }
    }
}
