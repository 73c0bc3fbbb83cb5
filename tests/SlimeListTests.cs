/*
 * Tests the slime selection list: its grid of category headers and entry rows, the price and badge
 * shown for each entry, and scrolling to a category. Other tests cover picking owned slimes with
 * the ad frequency, buying or video-awarding others, and deleting a user-made slime. Game.Saved
 * seeds starting preferences such as credits or a purchase flag, and Restart shows that a choice
 * persists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;
using Xunit;

public class SlimeListTests {
    static Transform Grid() {
        return Game.Find("SlimeGrid").transform;
    }

    static string Text(string parent, string child) {
        return GameUtils.FindDeepChild(Game.Find(parent), child).GetComponent<Text>().text;
    }

    // price and badge of a list entry: "" when owned
    static string Entry(string name) {
        GameObject entry = Game.Find(name);
        string shown = Text(name, "PriceText");
        // The visible badges are appended to the price, so one string gives both price and state,
        // such as "1,500 available".
        if (GameUtils.FindDeepChild(entry, "LockedBadge").activeSelf) shown += " locked";
        if (GameUtils.FindDeepChild(entry, "AvailableBadge").activeSelf) shown += " available";
        return shown;
    }

    [Fact]
    public void ListShowsCategoriesSlimesWithStateAndScrollsToCategory() {
        using (var game = Game.Saved("credits=2000")) {
            game.Run("send OnShowSlimeSelection", "frames 2");
            var shown = new List<string>();
            // Grid children are either headers, which are recorded by their text, or rows, whose
            // entries are recorded by name in grid order.
            foreach (Transform child in Grid()) {
                if (child.name == "SelectionHeader") {
                    shown.Add(child.GetComponentInChildren<Text>().text);
                } else {
                    foreach (Transform elem in child) shown.Add(elem.name);
                }
            }
            Assert.Equal("我的软泥 CreateButton 经典 _default sticky-blue 魔法 confetti 恶心 swamp", string.Join(" ", shown));
            Assert.Equal("", Entry("_default"));
            // With 2000 credits the 1,500 slime is available, while the 4,000 and 12,000 slimes
            // are locked.
            Assert.Equal("1,500 available", Entry("sticky-blue"));
            Assert.Equal("4,000 locked", Entry("confetti"));
            Assert.Equal("12,000 locked", Entry("swamp"));

            // Yucky's header is below 3 headers and 3 rows: 3 * (150 + 450)
            var grid = (RectTransform)Grid();
            game.Run("send OnChangeCategory Yucky", "frames 1");
            // After one frame the grid sits strictly between its old and new positions, so the
            // scroll is animated rather than instant.
            Assert.InRange(grid.anchoredPosition.y, 1f, 1799f);
            game.Run("frames 5");
            Assert.Equal(1800f, grid.anchoredPosition.y, 3);
            // Classic sits below one header and one row: 150 + 450 = 600.
            game.Run("send OnChangeCategory Classic", "frames 5");
            Assert.Equal(600f, grid.anchoredPosition.y, 3);
            // An unknown category is logged and leaves the grid where it was.
            game.Run("send OnChangeCategory Nope", "frames 5");
            Assert.Contains("Unable to locate category: Nope", game.Log);
            Assert.Equal(600f, grid.anchoredPosition.y, 3);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OwnedSlimeIsPickedAndTheThirdThenEverySixthChangeShowsAReadyAd(bool adReady) {
        using (var game = Game.Saved("Purchased_sticky-blue=1")) {
            Advertisement.SetReadyForTest(adReady);
            // Each pass is one slime change. Ads are expected at i = 2 (the third change) and i =
            // 8 (the ninth), six changes apart, and only when an ad is ready. Otherwise AdNotReady
            // is logged.
            for (int i = 0; i < 9; i++) {
                game.AllowAds();
                game.Run("send OnShowSlimeSelection", i % 2 == 0 ? "click sticky-blue" : "click _default");
                Assert.Equal(adReady ? (i >= 8 ? 2 : i >= 2 ? 1 : 0) : 0, Advertisement.ShowCount);
            }
            Assert.NotNull(game.LastEvent(adReady ? "AdChange" : "AdNotReady"));
            Assert.Contains("slime: sticky-blue", game.LastEvent("ChangeSlime"));
            Assert.False(Game.IsActive("SlimeSelectPanel"));
            // The last pass, i = 8, picked sticky-blue, and the restart shows the choice was kept.
            game.Restart();
            Assert.Contains("slime sticky-blue:", game.host.Show());
            Assert.True(game.slimer.isStickyBubble);
        }
    }

    [Fact]
    public void AvailableSlimeIsBoughtAndLockedOneIsAwardedByVideo() {
        using (var game = Game.Saved("credits=2000")) {
            game.Run("frames 1");
            Assert.True(Game.IsActive("SlimeAvailBadge"));
            game.Run("send OnShowSlimeSelection", "click sticky-blue");
            Assert.Equal("1,500", Text("SlimeAvailablePanel", "PriceText"));
            game.Run("click BuyButton");
            Assert.False(Game.IsActive("SlimeAvailablePanel"));
            Assert.False(Game.IsActive("SlimeAvailBadge"));
            // 2000 credits minus the 1500 price leaves 500, which the restart shows as kept.
            Assert.Contains("slime: sticky-blue, cost: 1500, credits: 500", game.LastEvent("BuySlime"));
            game.Restart();
            game.Run("send OnShowSlimeSelection", "frames 2");
            Assert.Equal("500", Text("InfoPanel", "CreditText"));
            Assert.Equal("", Entry("sticky-blue"));

            game.Run("click confetti");
            Assert.Equal("4,000", Text("SlimeLockedPanel", "PriceText"));
            // The slider shows progress towards the locked price: 500 / 4000 = 0.125.
            Assert.Equal(0.125f, Game.Find("CreditSlider").GetComponent<Slider>().value);
            Assert.False(Game.IsActive("AwardButton"));
            UnityEngine.PlugIn.Utils.SetNetworkConnectedForTest(true);
            // The video award unlocks confetti without spending credits, so the balance stays at
            // 500.
            game.Run("click confetti", "click AwardButton");
            Assert.True(Game.IsActive("SlimeAwardedPanel"));
            Assert.Equal("", Entry("confetti"));
            Assert.Equal(500, PlayerPrefs.GetInt("credits"));
        }
    }

    [Fact]
    public void UserSlimeIsListedUnderMySlimesAndDeleted() {
        using (var game = new Game()) {
            game.Run("send OnCreateStart", "send OnCreateDone", "send OnShowSlimeSelection", "frames 1");
            // Creating a slime saves exactly one .slm file under the persistent path, and its file
            // name is the entry name.
            string file = Directory.GetFiles(SlimeStorage.GetPersistentFilePath(), "*.slm").Single();
            string name = Path.GetFileNameWithoutExtension(file);
            // Child 1 is the row under the first header, so the new slime is listed with the
            // user's own slimes.
            Assert.Same(Grid().GetChild(1), Game.Find(name).transform.parent);
            Assert.True(File.Exists(SlimeStorage.GetPersistentIconFname(name)));
            Assert.False(GameUtils.FindDeepChild(Game.Find("_default"), "DeleteButton").activeSelf);
            Assert.False(Game.IsActive("SlimeDeletePanel"));
            game.Run("click DeleteButton");
            Assert.True(Game.IsActive("SlimeDeletePanel"));
            // Confirming the delete removes the file, its icon and the list entry. After a restart
            // the default slime is the active one again.
            game.Run("click YesButton", "frames 1");
            Assert.False(File.Exists(file));
            Assert.False(File.Exists(SlimeStorage.GetPersistentIconFname(name)));
            Assert.False(Game.IsActive(name));
            game.Restart();
            Assert.Contains("slime _default:", game.host.Show());
        }
    }
}
