using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A/B tests: each install draws its variant of a test once and keeps it.
/// </summary>
public class ProductTester {
    public readonly List<string> ActiveTests = new List<string>() { "Onboard" };

    public string Test(string testName) {
        string key = "ProductTest" + testName;
        if (!PlayerPrefs.HasKey(key)) {
            PlayerPrefs.SetString(key, Random.Range(0, 2) == 0 ? "A" : "B");
        }
        return PlayerPrefs.GetString(key);
    }
}
