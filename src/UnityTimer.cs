/*
 * Measures elapsed time from two marks: Total and Reset read the start mark and InitDuration reads
 * the lap mark. Reset moves both marks to now, InitDuration only the lap mark.
 */
using UnityEngine;

/// <summary>
/// Measures seconds on Time.realtimeSinceStartup: the total since the start, and laps.
/// </summary>
public class UnityTimer {
    float startTime;
    float lapTime;

    public static UnityTimer Start() {
        var timer = new UnityTimer();
        timer.startTime = timer.lapTime = Time.realtimeSinceStartup;
        return timer;
    }

    public float Total {
        get { return Time.realtimeSinceStartup - startTime; }
    }

    public float Reset() {
        float total = Total;
        startTime = lapTime = Time.realtimeSinceStartup;
        return total;
    }

    public float InitDuration() {
        // Seconds since Start, the last Reset or the last InitDuration, whichever came latest.
        float duration = Time.realtimeSinceStartup - lapTime;
        lapTime = Time.realtimeSinceStartup;
        return duration;
    }
}
