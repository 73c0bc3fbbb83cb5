/*
 * Covers recording a touch into a shared GIF, the rating prompt, the guess game's spend, wait and
 * award cycle, and notifications scheduled on pause. Each test builds a Game and feeds it
 * commands. It then checks named UI objects under the Canvas, PlayerPrefs counters and the last
 * logged event of a given name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SixLabors.ImageSharp;
using UnityEngine;
using UnityEngine.UI;
using DeadMosquito.AndroidGoodies;
using Xunit;

public class ShareAndFunTests {
    // a part of the screen, shown or not
    static GameObject Part(string name) {
        return GameUtils.FindDeepChild(Game.Find("Canvas"), name);
    }

    [Fact]
    public void TouchIsRecordedIntoAGifThatIsShared() {
        using (var game = new Game()) {
            // a clip ending after the finger lifted shows the resting finger
            game.Run("touch 540 960", "drag 740 1160 60", "release", "frames 120", "send OnRecord", "frames 1");
            Texture shot = Game.Find("ScreenCap").GetComponent<RawImage>().texture;
            Assert.True(shot != null && shot.width == 400, "no captured frame");
            // The first clip ends 120 frames after the release, so the resting finger is shown and
            // the poke finger is hidden.
            Assert.True(Game.IsActive("RecordFinger"));
            Assert.False(Game.IsActive("RecordFingerPoke"));
            Assert.True(game.RunUntil(() => Game.IsActive("SharePanel")), "SharePanel");
            Assert.False(Game.IsActive("RecordPanel"));
            game.Run("send OnShareClose");
            Assert.False(Game.IsActive("SharePanel"));
            Assert.True(Game.IsActive("RecPanel"));

            // This time recording starts without a release, so the finger is still down and the
            // poke image shows.
            game.Run("touch 540 960", "drag 740 1160 60", "send OnRecord", "frames 1");
            Assert.False(Game.IsActive("RecordFinger"));
            Assert.True(Game.IsActive("RecordFingerPoke"));
            Assert.True(game.RunUntil(() => Game.IsActive("SharePanel")), "SharePanel");
            // GIF frame delays are in hundredths of a second, so 20 frames at a delay of 20 give
            // 0.2 s per frame, or 4 s of clip.
            using (var gif = SixLabors.ImageSharp.Image.Load(Path.Combine(game.dir, "share.gif"))) {
                Assert.Equal(20, gif.Frames.Count);
                Assert.All(gif.Frames, f => Assert.Equal(20, f.Metadata.GetGifMetadata().FrameDelay));
            }

            // A share to another app raises both ShareCount and ShareExCount, and a Share and a
            // ShareEx event are logged.
            game.Run("send OnShareRecording WhatsApp");
            Assert.Equal(1, PlayerPrefs.GetInt("ShareCount"));
            Assert.Equal(1, PlayerPrefs.GetInt("ShareExCount"));
            Assert.Contains("shareTarget: AndroidGuess.WhatsApp", game.LastEvent("Share"));
            Assert.NotNull(game.LastEvent("ShareEx"));
            // saving to the device is a share, not one to someone else
            game.Run("send OnShareRecording SaveToCameraRoll");
            Assert.Equal(2, PlayerPrefs.GetInt("ShareCount"));
            Assert.Equal(1, PlayerPrefs.GetInt("ShareExCount"));
        }
    }

    /// <summary>
    /// The first star's colour block supplies both reference colours. Stars with an index below the
    /// highlighted count must show its highlightedColor, and the rest its disabledColor. For
    /// example, with highlighted 2, children 0 and 1 are highlighted and every later child is
    /// disabled.
    /// </summary>
    static void AssertStars(int highlighted) {
        var stars = Part("RateStars").transform;
        var first = stars.GetChild(0).GetComponent<Button>().colors;
        for (int i = 0; i < stars.childCount; i++) {
            Assert.Equal(i < highlighted ? first.highlightedColor : first.disabledColor, stars.GetChild(i).GetComponent<Button>().colors.normalColor);
        }
    }

    [Fact]
    public void RatingPromptStaysLockedButItsButtonsRate() {
        using (var game = new Game()) {
            game.Stir(5600); // over three minutes of play, but the first run is today
            game.Run("send OnShowSlimeSelection");
            // slimeMoveTime is private and is read by reflection. It must exceed 180 s while
            // RatePanel stays hidden.
            var moveTime = typeof(Slimer).GetField("slimeMoveTime", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True((float)moveTime.GetValue(game.slimer) > 180);
            Assert.False(Part("RatePanel").activeSelf);

            game.Run("send OnRate 5");
            AssertStars(5);
            // Choosing 2 replaces the earlier 5, so only the first two stars stay lit.
            game.Run("send OnRate 2");
            AssertStars(2);
            // After a rating of 2, Done hides the stars and leads to feedback. The feedback event
            // carries that rating with the typed text.
            game.Run("send OnRateDone");
            Assert.False(Part("RateStarPanel").activeSelf);
            Part("FeedbackInput").GetComponent<InputField>().text = "too sticky";
            game.Run("send OnRateFeedback");
            Assert.Contains("rate: 2, feedback: too sticky", game.LastEvent("Feedback"));
            Assert.False(Part("RateFeedbackPanel").activeSelf);
            Assert.True(Part("RateThanksPanel").activeSelf);

            // A rating of 4 asks the store to rate the app and stores 4 in PlayerPrefs instead of
            // opening feedback. A rating of 1 opens feedback again.
            game.Run("send OnRate 4", "send OnRateDone", "frames 62");
            Assert.Contains("RateApp: com.ixtetec.slime", game.Log);
            Assert.Equal(4, PlayerPrefs.GetInt("Rating"));
            Assert.False(Part("RateFeedbackPanel").activeSelf);
            game.Run("send OnRate 1", "send OnRateDone");
            Assert.True(Part("RateFeedbackPanel").activeSelf);
        }
    }

    [Fact]
    public void GuessesAreSpentThenWaitedForOrAwarded() {
        using (var game = new Game()) {
            game.Run("send OnFunShow menu");
            Assert.True(Game.IsActive("FunAreaPanel"));
            Assert.Contains("source: menu", game.LastEvent("FunShow"));
            // Each pass spends one guess, taking GuessCount through 2, 1 and 0, so three guesses
            // are available at the start. A spent guess closes the fun panel.
            for (int left = 2; left >= 0; left--) {
                game.Run("send OnFunShow menu", "frames 1", "send OnGuessClick");
                Assert.Equal(left, PlayerPrefs.GetInt("GuessCount"));
                Assert.False(Game.IsActive("FunAreaPanel"));
            }

            // With no guesses left, clicking shows the unavailable panel, and the award button
            // stays hidden while offline.
            game.Run("send OnFunShow menu", "send OnGuessClick", "frames 1");
            Assert.True(Game.IsActive("GuessUnavailablePanel"));
            Assert.False(Game.IsActive("AwardButton"));
            // The countdown text parses as a TimeSpan within one minute below 4 hours, so the wait
            // is about four hours from the last guess.
            var wait = TimeSpan.Parse(Game.Find("GuessTimer").GetComponent<Text>().text);
            Assert.True(wait > TimeSpan.FromHours(4) - TimeSpan.FromMinutes(1) && wait <= TimeSpan.FromHours(4), "timer " + wait);

            // Once the network counts as connected, the award button appears, and using it gives
            // back exactly one guess.
            UnityEngine.PlugIn.Utils.SetNetworkConnectedForTest(true);
            game.Run("send OnGuessClick", "click AwardButton");
            Assert.Equal(1, PlayerPrefs.GetInt("GuessCount"));
            Assert.True(Game.IsActive("GuessAwardedPanel"));
            Assert.False(Game.IsActive("GuessUnavailablePanel"));
        }
    }

    [Fact]
    public void PauseSchedulesRemindersAndResumeCancelsThem() {
        using (var game = new Game()) {
            // Pausing schedules reminders 1001 and 1002, stores their ids comma-joined, and logs
            // the time totals together with the notification count.
            game.Run("frames 5", "pause");
            Assert.Equal(new[] { 1001, 1002 }, AGLocalNotifications.Scheduled.Select(n => n.id).OrderBy(i => i));
            Assert.Equal("1001,1002", PlayerPrefs.GetString("notifyIds"));
            string pause = game.LastEvent("Pause");
            foreach (var key in new[] { "playTime", "selectTime", "createTime", "shareTime", "notifications: 2" }) {
                Assert.Contains(key, pause);
            }
            // Resuming cancels every scheduled reminder and resets the stored id string to empty.
            game.Run("resume");
            Assert.Empty(AGLocalNotifications.Scheduled);
            Assert.Equal("", PlayerPrefs.GetString("notifyIds"));
        }
    }
}
