using System;
using UnityEngine;

/// <summary>
/// The guessing game of the fun area. Guesses are spent one a round and come back one at a time
/// over time, up to MAX_GUESSES.
/// </summary>
public class GuessingGame : MonoBehaviour {
    const int MAX_GUESSES = 3;
    const int SECONDS_PER_GUESS = 4 * 60 * 60;
    const string COUNT_KEY = "GuessCount";
    const string TIME_KEY = "GuessRefillTime";

    // Adds the guesses that came back since the refill time and moves that time on.
    int Refill() {
        int count = PlayerPrefs.GetInt(COUNT_KEY, MAX_GUESSES);
        var now = DateTime.UtcNow;
        var refillTime = GameUtils.GetPrefsDate(TIME_KEY, now);
        if (count >= MAX_GUESSES) {
            GameUtils.SetPrefsDate(TIME_KEY, now);
            return count;
        }
        int gained = (int)((now - refillTime).TotalSeconds / SECONDS_PER_GUESS);
        if (gained > 0) {
            count = Math.Min(MAX_GUESSES, count + gained);
            PlayerPrefs.SetInt(COUNT_KEY, count);
            GameUtils.SetPrefsDate(TIME_KEY, refillTime.AddSeconds(gained * (double)SECONDS_PER_GUESS));
        }
        return count;
    }

    public int GetAvailableGuessCount() {
        return Refill();
    }

    public int GetSecondsToNextGuess() {
        if (Refill() >= MAX_GUESSES) {
            return 0;
        }
        var nextTime = GameUtils.GetPrefsDate(TIME_KEY, DateTime.UtcNow).AddSeconds(SECONDS_PER_GUESS);
        return Math.Max(0, (int)(nextTime - DateTime.UtcNow).TotalSeconds);
    }

    public void CreditGuess() {
        PlayerPrefs.SetInt(COUNT_KEY, Refill() + 1);
    }

    public void Init() {
        PlayerPrefs.SetInt(COUNT_KEY, Refill() - 1);
        Debug.Log("Guessing round started");
    }
}
