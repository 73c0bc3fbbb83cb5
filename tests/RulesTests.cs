/*
 * Checks fallback and edge rules: damaged or unknown saved slimes, hidden slimes, the ad-not-ready
 * report, right-to-left labels, user file names, greenscreen cropping and time banking. The name
 * and crop tests call static helpers without starting a Game.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class RulesTests {
    [Fact]
    public void DamagedSavedSlimeFallsBackToTheDefault() {
        // The broken file and slimeName are written before the Host is built, so loading fails
        // during startup and Show must report the default.
        using (var game = new Game(dir => {
            Application.persistentDataPath = dir;
            Directory.CreateDirectory(Path.Combine(dir, "Slimes"));
            File.WriteAllText(Path.Combine(dir, "Slimes", "__user_bad.slm"), "<SlimeData><velocityDecay>oops");
            PlayerPrefs.SetString("slimeName", "__user_bad");
            PlayerPrefs.Save();
        })) {
            Assert.Contains("Unable to load file. Loading default...", game.Log);
            Assert.Contains("slime _default:", game.host.Show());
        }
    }

    [Fact]
    public void UnknownSlimeNameFallsBackToTheDefault() {
        using (var game = new Game()) {
            game.Run("send OnChangeSlime nosuch");
            Assert.Contains("Unable to change slime: nosuch", game.Log);
            Assert.Equal("_default", PlayerPrefs.GetString("slimeName"));
        }
    }

    [Fact]
    public void HiddenSlimesAreNotListedOutsideTheEditor() {
        using (var game = new Game()) {
            game.Run("send OnShowSlimeSelection");
            Assert.True(Game.IsActive("_default"));
            Assert.False(Game.IsActive("__greenscreen"));
        }
    }

    [Fact]
    public void CreateAdThatIsNotReadyReportsTheCreateCounter() {
        using (var game = new Game()) {
            // Starting raises the counter from 2 to the maximum of 3, which with no ready ad logs
            // AdNotReady; the create still opens.
            PlayerPrefs.SetInt("AdCreateCounter", 2);
            game.AllowAds();
            game.Run("send OnCreateStart");
            Assert.Equal("Sent an Analytics Event: AdNotReady - counterMax: 3", game.LastEvent("AdNotReady"));
            Assert.True(Game.IsActive("CreatePanel"));
        }
    }

    [Fact]
    public void RightToLeftLabelIsShownInDisplayOrder() {
        using (var game = new Game()) {
            game.Run("send OnCreateStart", "send OnChangeCreateLabel שלום (12) abc");
            Assert.Equal("abc (12) םולש", Game.Find("DisplayText").GetComponent<UnityEngine.UI.Text>().text);
        }
    }

    [Theory]
    [InlineData("???")] // base64 with a '/'
    [InlineData("")]
    public void UserSlimeNamesCarryTheirLabel(string label) {
        // The label must survive a round trip through the file name: '@' appears only for a
        // non-empty label and '/' never appears.
        string name = SlimeStorage.CreateUserFname(label);
        Assert.StartsWith("__user_", name);
        Assert.DoesNotContain("/", name);
        Assert.Equal(label.Length > 0, name.Contains("@"));
        Assert.Equal(label, Slimer.GetSlimeLabel(name));
    }

    [Fact]
    public void GreenScreenImageIsCroppedAroundItsCentre() {
        var wide = new Texture2D(4, 2);
        var pixels = new Color[8];
        // i % 4 is the column in the 4 × 2 image, so columns 0 and 3 are red and 1 and 2 blue;
        // cropping the centre square keeps columns 1 and 2 only.
        for (int i = 0; i < 8; i++) {
            pixels[i] = (i % 4 == 0 || i % 4 == 3) ? Color.red : Color.blue;
        }
        wide.SetPixels(pixels);
        var square = TextureScaler.CropAndScale(wide, 2, 2);
        Assert.Equal(2, square.width);
        Assert.All(square.GetPixels(), c => Assert.Equal(Color.blue, c));
    }

    [Fact]
    public void TimeIsBankedForTheSectionThatRan() {
        using (var game = new Game()) {
            AppTimer.Instance.ResetAll();
            game.Run("frames 30", "send OnShowSlimeSelection", "frames 60");
            var times = AppTimer.Instance.GetAnalyticsData();
            // The expectations imply 1/30 second per frame: 30 frames give 1 and 60 give 2,
            // compared to one decimal place; createTime stays exactly 0.
            Assert.Equal(1f, (float)times["playTime"], 1);
            Assert.Equal(2f, (float)times["selectTime"], 1);
            Assert.Equal(0f, (float)times["createTime"]);
        }
    }
}
