using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Advertisements;
using DeadMosquito.AndroidGoodies;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A game as the host builds it, on a fresh data folder, with its log captured.
/// </summary>
public class Game : IDisposable {
    public readonly string dir;
    public Host host;
    readonly StringWriter log = new StringWriter();
    readonly TextWriter stdout = Console.Out;

    public Game(Action<string> beforeStart = null) {
        dir = Path.Combine(Path.GetTempPath(), "slime-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Advertisement.ResetForTest();
        UnityEngine.PlugIn.Utils.ResetForTest();
        AGLocalNotifications.Scheduled.Clear();
        Console.SetOut(log);
        Start(beforeStart);
    }

    // a new start of the app: its services are not initialised yet
    void Start(Action<string> beforeStart = null) {
        Facebook.Unity.FB.ResetForTest();
        FirebaseHelper.isInitialized = false;
        if (beforeStart != null) {
            beforeStart(dir);
        }
        host = new Host(dir);
    }

    // a game saved by an earlier run with these PlayerPrefs ints, each "key=value"
    public static Game Saved(params string[] prefs) {
        return new Game(dir => {
            Application.persistentDataPath = dir;
            foreach (var pref in prefs) {
                PlayerPrefs.SetInt(pref.Split('=')[0], int.Parse(pref.Split('=')[1]));
            }
            PlayerPrefs.Save();
        });
    }

    public Slimer slimer {
        get { return host.slimer; }
    }

    public string Log {
        get { return log.ToString(); }
    }

    // the whole log line of the last event of that name
    public string LastEvent(string name) {
        return Log.Split('\n').LastOrDefault(l => l.StartsWith("Sent an Analytics Event: " + name + " - "));
    }

    public void Run(params string[] lines) {
        foreach (var line in lines) {
            host.Run(line);
        }
    }

    // a finger goes down at the slime's centre and circles for the given frames, then lifts
    public void Stir(int frames) {
        host.Run("touch 540 960");
        for (int i = 0; i < frames; i += 20) {
            host.Run("drag 740 1160 10");
            host.Run("drag 340 760 10");
        }
        host.Run("release");
    }

    // frames run until the condition holds, for at most the given seconds of real time
    public bool RunUntil(Func<bool> condition, double seconds = 20) {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end) {
            host.Frames(1);
        }
        return condition();
    }

    // as after a few minutes of play: ads are shown at most every 1.5 minutes
    public void AllowAds() {
        typeof(Slimer).GetField("lastAdTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slimer, DateTime.UtcNow.AddMinutes(-5));
    }

    public static GameObject Find(string name) {
        return GameObject.Find(name);
    }

    public static bool IsActive(string name) {
        return GameObject.Find(name) != null;
    }

    // closes the game as the host does at its end and starts it again on the same data
    public void Restart() {
        PlayerPrefs.Save();
        Start();
    }

    public void Dispose() {
        Console.SetOut(stdout);
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Directory.Delete(dir, true);
    }
}
