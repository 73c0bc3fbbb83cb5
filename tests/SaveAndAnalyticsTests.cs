/*
 * Drives a Game through scripted command strings and checks the log lines it writes, the files it
 * saves and the state it restores. One test sends a single UI event and compares what three
 * analytics services receive. The other saves a slime into a copied assets folder, saves it again,
 * and then loads it back.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class SaveAndAnalyticsTests {
    [Fact]
    public void AnEventReachesEveryServiceWithTypedParameters() {
        using (var game = new Game()) {
            game.Run("frames 2", "send OnCreateStart", "send OnCreateShare");
            // The same ShareCreateInit event must reach all three services with identical values;
            // only the Firebase line shows each parameter's type.
            Assert.Contains("Analytics event: ShareCreateInit {proto: , color: -1, child: , hasLabel: False, label: }", game.Log);
            Assert.Contains("FB event: ShareCreateInit {proto: , color: -1, child: , hasLabel: False, label: }", game.Log);
            // The Firebase form writes the boolean hasLabel as 0 (long) and the color -1 as a
            // double, so type conversion is checked along with the values.
            Assert.Contains("Firebase event: ShareCreateInit {proto:  (string), color: -1 (double), child:  (string), hasLabel: 0 (long), label:  (string)}", game.Log);
            Assert.Contains("Firebase event: AppInit {shareCount: 0 (long), shareExCount: 0 (long), version: 1.0 (string)}", game.Log);
        }
    }

    [Fact]
    public void SavePanelWritesABundledSlimeAndLoadsItBack() {
        string assets = null;
        // The setup callback copies the streaming assets into the test's directory, so the save
        // writes into the copy.
        using (var game = new Game(dir => {
            assets = Path.Combine(dir, "assets");
            // File.Copy does not create folders, so the Icons folder the copied files and the
            // saved icon land in is made first.
            Directory.CreateDirectory(Path.Combine(assets, "Slimes", "Icons"));
            foreach (var file in Directory.GetFiles(Application.streamingAssetsPath, "*", SearchOption.AllDirectories)) {
                File.Copy(file, Path.Combine(assets, Path.GetRelativePath(Application.streamingAssetsPath, file)));
            }
            Application.streamingAssetsPath = assets;
        })) {
            game.Run("key Tab", "send OnSquishChange 0.3", "send OnFilenameInputEndEdit mine", "send OnSave");
            Assert.True(File.Exists(Path.Combine(assets, "Slimes", "mine.slm")));
            Assert.True(File.Exists(Path.Combine(assets, "Slimes", "Icons", "mine.jpg")));
            Assert.EndsWith("mine", File.ReadAllText(Path.Combine(assets, "SlimeList.txt")).Trim());
            // A second save under the same name must leave exactly one "mine" line in
            // SlimeList.txt.
            game.Run("send OnSave");
            Assert.Single(File.ReadAllLines(Path.Combine(assets, "SlimeList.txt")), "mine");

            // Squish is changed to 0.9 after the save, so reading 0.3 afterwards shows that OnLoad
            // restored the saved value.
            game.Run("send OnSquishChange 0.9", "send OnLoad");
            Assert.Equal(0.3f, game.slimer.physicsSpeed);
            game.Run("send OnShowSlimeSelection");
            Assert.True(Game.IsActive("mine"));
        }
    }
}
