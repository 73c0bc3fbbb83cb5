/*
 * Drives the slime-creation flow end to end: each test builds a Game on a fresh data folder, feeds
 * it host command lines through Run and Stir, and then checks which objects Find sees, PlayerPrefs
 * values, analytics lines in the captured log and the files written to the folder. The frame
 * counts in the scripts are what let each stage finish, so a longer stage means raising them or
 * the later checks fail.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;
using Xunit;

public class CreateTests {
    /// <summary>
    /// Fails the test with a null reference when Find sees no object of that name.
    /// </summary>
    static string Text(string name) {
        return Game.Find(name).GetComponent<Text>().text;
    }

    // the create starts, the base is poured and stirred until its stage is over
    static void Base(Game game, string proto) {
        // Stir(320) makes 16 laps (320 / 20), each two 10-frame drags around the centre; frames 2
        // and 65 let the panels switch and the pour end before the finger goes down.
        game.Run("send OnCreateStart", "frames 2", "send OnCreateProto " + proto, "frames 65");
        game.Stir(320);
    }

    [Fact]
    public void CreateSavesALabelledSlimeListedUnderMySlimes() {
        using (var game = new Game()) {
            Base(game, "_default");
            Assert.True(Game.IsActive("CreateColorPanel"));
            game.Run("send OnCreateColor #FF2020", "frames 35");
            game.Stir(320);
            Assert.True(Game.IsActive("CreateChildrenPanel"));
            // #FF2020 is r = 1 and g = b = 32/255 ≈ 0.13; the averaged texture only has to show
            // red above twice green and twice blue, not those exact values.
            Color color = Average((Texture2D)game.slimer.GetComponent<MeshRenderer>().material.mainTexture);
            Assert.True(color.r > 2 * color.g && color.r > 2 * color.b, color.ToString());
            game.Run("send OnCreateChildren confetti", "frames 5");
            game.Stir(320);
            Assert.True(Game.IsActive("CreateLabelPanel"));
            Assert.True(game.slimer.SlimeChildren.transform.childCount > 0);

            // One frame after confirming, the done panel, both texts and a non-empty share.png in
            // the data folder must all be there.
            game.Run("send OnChangeCreateLabel Blobby", "send OnCreateLabelComplete", "frames 1");
            Assert.Equal("Blobby", Text("DisplayText"));
            Assert.True(Game.IsActive("CreateDonePanel"));
            Assert.False(Game.IsActive("CreateLabelPanel"));
            Assert.Equal("Blobby", Text("LabelText"));
            Assert.True(new FileInfo(Path.Combine(game.dir, "share.png")).Length > 0);

            game.Run("send OnCreateShare", "frames 1");
            Assert.True(Game.IsActive("CreateSharePanel"));
            Assert.Contains("label: Blobby", game.LastEvent("ShareCreateInit"));

            game.Run("send OnCreateDone", "frames 2");
            Assert.False(Game.IsActive("CreatePanel"));
            Assert.True(Game.IsActive("RecPanel"));
            Assert.Contains("child: confetti", game.LastEvent("CreateDone"));
            string slimes = Path.Combine(game.dir, "Slimes");
            // Single throws unless exactly one .slm file exists, so the create must save one
            // slime; its file name carries the label that GetSlimeLabel reads back.
            string name = Path.GetFileNameWithoutExtension(Directory.GetFiles(slimes, "*.slm").Single());
            Assert.StartsWith("__user_", name);
            Assert.Equal("Blobby", Slimer.GetSlimeLabel(name));
            Assert.True(File.Exists(Path.Combine(slimes, "Icons", name + ".jpg")));
            Assert.Equal(name, PlayerPrefs.GetString("slimeName"));

            game.Run("send OnShowSlimeSelection", "frames 2");
            var grid = Game.Find("SlimeGrid").transform;
            Assert.Equal("我的软泥", grid.GetChild(0).GetComponentInChildren<Text>().text);
            Assert.Equal(grid.GetChild(1), Game.Find(name).transform.parent);
        }
    }

    [Theory]
    [InlineData(2, 1, 0)]
    [InlineData(1, 0, 2)]
    public void EveryThirdCreateShowsAReadyAd(int counter, int ads, int nextCounter) {
        // Traced from the data: a saved counter of 2 becomes 3 on start, one ready ad shows and 0
        // is stored; a counter of 1 becomes 2 with no ad. AllowAds backdates the last ad time so
        // ad spacing does not block it.
        using (var game = Game.Saved("AdCreateCounter=" + counter)) {
            game.AllowAds();
            Advertisement.SetReadyForTest(true);
            game.Run("send OnCreateStart", "frames 2");
            Assert.Equal(ads, Advertisement.ShowCount);
            Assert.Equal(ads == 1, game.LastEvent("AdCreate") != null);
            Assert.Equal(nextCounter, PlayerPrefs.GetInt("AdCreateCounter"));
            Assert.True(Game.IsActive("CreateProtoPanel"));
        }
    }

    [Fact]
    public void DayLockedBaseShowsItsCountdownAndDoesNotStart() {
        using (var game = new Game()) {
            game.Run("send OnCreateStart", "frames 2", "send OnCreateProtoTimer1Days _default", "frames 2");
            Assert.True(Game.IsActive("ElementUnavailablePanel"));
            Assert.True(Game.IsActive("ProtoText"));
            Assert.False(Game.IsActive("ChildrenText"));
            // The countdown text is parsed as a TimeSpan and must lie within the last minute below
            // 24 hours, so 23:59:58 passes, allowing for time spent since the lock began.
            TimeSpan left = TimeSpan.Parse(Text("ProtoNewTimer"));
            Assert.InRange(left, TimeSpan.FromHours(24) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
            Assert.NotNull(game.LastEvent("ElementLock"));
            game.Run("frames 90");
            Assert.True(Game.IsActive("CreateProtoPanel"));
            Assert.False(Game.IsActive("StirSlimePanel"));
        }
    }

    [Fact]
    public void CancelReturnsToPlayAndStepsTheAdCounterBack() {
        using (var game = new Game()) {
            // A fresh game reads the counter as 1; starting raises it to 2 and cancelling must put
            // it back, so a cancelled create does not count toward the third-create ad.
            Assert.Equal(1, PlayerPrefs.GetInt("AdCreateCounter"));
            game.Run("send OnCreateStart", "frames 2");
            Assert.Equal(2, PlayerPrefs.GetInt("AdCreateCounter"));
            game.Run("send OnCreateProto _default", "frames 30", "send OnCreateCancel", "frames 5");
            Assert.False(Game.IsActive("CreatePanel"));
            Assert.False(Game.IsActive("Bowl"));
            Assert.False(Game.IsActive("BusyPanel"));
            Assert.True(Game.IsActive("RecPanel"));
            Assert.Equal(1, PlayerPrefs.GetInt("AdCreateCounter"));
            Assert.Contains("proto: _default, color: -1", game.LastEvent("CreateCancel"));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GreenscreenBlendsTheChosenImageOrCancels(bool firstTime) {
        // GreenScreen 0 means the onboarding was not seen, so its panel waits for an image; 1
        // skips it, and with no image chosen the create cancels itself within 5 frames.
        using (var game = Game.Saved("GreenScreen=" + (firstTime ? 0 : 1))) {
            Base(game, "__greenscreen");
            if (!firstTime) {
                // no image chosen
                game.Run("frames 5");
                Assert.False(Game.IsActive("GreenScreenOnboardPanel"));
                Assert.NotNull(game.LastEvent("CreateCancel"));
                Assert.False(Game.IsActive("CreatePanel"));
                return;
            }
            Assert.True(Game.IsActive("GreenScreenOnboardPanel"));
            var image = new Texture2D(8, 8);
            image.SetPixels(Enumerable.Repeat(Color.red, 64).ToArray());
            string path = Path.Combine(game.dir, "pick.png");
            File.WriteAllBytes(path, image.EncodeToPNG());
            var material = game.slimer.GetComponent<MeshRenderer>().material;
            Color before = Average((Texture2D)material.mainTexture);
            game.Run("choose " + path, "send OnGreenscreenLoad");
            Assert.False(Game.IsActive("GreenScreenOnboardPanel"));
            Assert.True(game.RunUntil(() => Game.IsActive("CreateChildrenPanel"), 5));
            Assert.Equal("__user", material.mainTexture.name);
            Color after = Average((Texture2D)material.mainTexture);
            // The blended texture must come at least a quarter closer to red: a before distance of
            // 1.2 demands an after distance below 0.9.
            Assert.True(Distance(after, Color.red) < Distance(before, Color.red) * 0.75f, before + " -> " + after);
        }
    }

    /// <summary>
    /// Mean of each channel over every pixel; a texture with no pixels makes Average throw.
    /// </summary>
    static Color Average(Texture2D texture) {
        Color[] pixels = texture.GetPixels();
        return new Color(pixels.Average(p => p.r), pixels.Average(p => p.g), pixels.Average(p => p.b));
    }

    static float Distance(Color a, Color b) {
        return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);
    }
}
