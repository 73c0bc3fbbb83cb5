using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: `Example [--data DIR] [SCRIPT]` plays the game, one command a line from SCRIPT or
/// standard input.
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        string dataDir = "persistent";
        string script = null;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--data") {
                dataDir = args[++i];
            } else {
                script = args[i];
            }
        }
        var host = new Host(Path.GetFullPath(dataDir), true);
        var input = script == null ? Console.In : new StreamReader(script);
        string line;
        while ((line = input.ReadLine()) != null) {
            host.Run(line);
        }
        PlayerPrefs.Save();
        return 0;
    }
}
