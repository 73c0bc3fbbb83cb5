using System;
using System.IO;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// Reads and writes slimes: the user's own under persistentDataPath, the bundled ones under
/// streamingAssetsPath. A user file takes the place of a bundled one of the same name.
/// </summary>
public static class SlimeStorage {
    const string EXTENSION = ".slm";
    const string ICON_EXTENSION = ".jpg";
    const string USER_PREFIX = "__user_";

    public static string GetPersistentFilePath() {
        return Path.Combine(Application.persistentDataPath, "Slimes");
    }

    public static string GetPersistentFname(string name) {
        return Path.Combine(GetPersistentFilePath(), name + EXTENSION);
    }

    public static string GetPersistentIconFname(string name) {
        return Path.Combine(GetPersistentFilePath(), "Icons", name + ICON_EXTENSION);
    }

    public static string GetAssetFname(string name) {
        return Path.Combine(Application.streamingAssetsPath, "Slimes", name + EXTENSION);
    }

    public static string GetAssetIconFname(string name) {
        return Path.Combine(Application.streamingAssetsPath, "Slimes", "Icons", name + ICON_EXTENSION);
    }

    public static void Save(string fname, Slimer slimer) {
        var serializer = new DataContractSerializer(typeof(SlimeData));
        using (var stream = File.Create(fname)) {
            serializer.WriteObject(stream, SlimeData.FromSlimer(slimer));
        }
    }

    /// <summary>
    /// Reads the user's slime of that name when there is one, else the bundled one. A damaged file
    /// throws SerializationException.
    /// </summary>
    public static SlimeData GetSlimeData(string name) {
        string fname = File.Exists(GetPersistentFname(name)) ? GetPersistentFname(name) : GetAssetFname(name);
        var www = GameUtils.ReadFromFile(fname);
        if (!string.IsNullOrEmpty(www.error)) {
            throw new FileNotFoundException(www.error, fname);
        }
        var serializer = new DataContractSerializer(typeof(SlimeData));
        using (var stream = new MemoryStream(www.bytes)) {
            return (SlimeData)serializer.ReadObject(stream);
        }
    }

    public static void Load(string name, Slimer slimer) {
        GetSlimeData(name).Apply(slimer);
        slimer.Init();
    }

    /// <summary>
    /// A new user slime name; a label rides behind '@' in base64 without slashes.
    /// </summary>
    public static string CreateUserFname(string label) {
        string fname = USER_PREFIX + Guid.NewGuid().ToString("N");
        if (!string.IsNullOrEmpty(label)) {
            fname += "@" + GameUtils.Base64NoSlashEncode(label);
        }
        return fname;
    }
}
