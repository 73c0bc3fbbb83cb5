/*
 * Holds one slime's settings in a form that DataContractSerializer can write. FromSlimer copies,
 * by reflection, each field whose name also names a public field of Slimer, then records the
 * texture, decoration prefab, materials and audio clips by name. Apply does the reverse, loading
 * those names back from Resources and rebuilding the decoration materials. A texture named
 * "__user" travels as PNG bytes; any other texture travels by name only.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// One slime as it is stored: Slimer's settings under their own names, the texture, the
/// decorations and the audio clips.
/// </summary>
[DataContract(Namespace = "")]
public class SlimeData {
    // Slimer's settings, copied by name
    [DataMember] public float velocityDecay;
    [DataMember] public float stretchFactor;
    [DataMember] public float physicsSpeed;
    [DataMember] public float tightnessFactor;
    [DataMember] public bool isFixedDuringSwipe;
    [DataMember] public float relativeMovementConstraint;
    [DataMember] public float fingerPressStrength;
    [DataMember] public float fingerRadius;
    [DataMember] public float fingerStrength;
    [DataMember] public SpecialEffect specialEffect;
    [DataMember] public float refractionLevel;
    [DataMember] public bool applyInitialForces;
    [DataMember] public Color ambientLightColor;
    [DataMember] public bool overrideTextureHue;
    [DataMember] public Color textureOverrideColor;
    [DataMember] public FlipProtectionLevel flipProtectionLevel;
    [DataMember] public float materialStickiness;
    [DataMember] public bool isStickyBubble;
    [DataMember] public float bubbleFrequency;
    [DataMember] public float movementSoundDecayDuration;
    [DataMember] public bool isStartAudioPlaying;
    [DataMember] public int childCount;
    [DataMember] public float childScale;
    [DataMember] public bool allowChild3dRotation;
    [DataMember] public bool allowChildStretch;

    // a texture named USER_TEXTURE (the green-screen image) is kept here as PNG
    const string USER_TEXTURE = "__user";
    /// <summary>
    /// Null when the slime has no texture; Apply then clears mainTexture.
    /// </summary>
    [DataMember] public string textureName;
    /// <summary>
    /// Set only for the user texture; null for textures loaded from Resources.
    /// </summary>
    [DataMember] public byte[] textureData;

    /// <summary>
    /// Null when Slimer has no decoration object. Names pass through GameUtils.CleanObjName before
    /// being stored.
    /// </summary>
    [DataMember] public string childObjectName;
    [DataMember] public string[] childMaterialNames;
    /// <summary>
    /// Same length and order as childMaterialNames, one colour per material, both taken from
    /// childMaterials.
    /// </summary>
    [DataMember] public Color[] childMaterialColors;

    /// <summary>
    /// Clip names, which ApplyAudio loads back from Resources/Audio.
    /// </summary>
    [DataMember] public string audioMoveClip;
    [DataMember] public string audioStartClip;
    [DataMember] public string audioStopClip;

    /// <summary>
    /// Type.GetField with no flags finds public fields only, so a setting is copied only when it is
    /// public on both classes. Values must have matching types, or SetValue throws.
    /// </summary>
    static FieldInfo[] SettingFields() {
        return Array.FindAll(typeof(SlimeData).GetFields(), f => typeof(Slimer).GetField(f.Name) != null);
    }

    public static SlimeData FromSlimer(Slimer slimer) {
        var data = new SlimeData();
        foreach (var field in SettingFields()) {
            field.SetValue(data, typeof(Slimer).GetField(field.Name).GetValue(slimer));
        }
        var texture = slimer.GetComponent<MeshRenderer>().material.mainTexture;
        if (texture != null) {
            data.textureName = texture.name;
            // Only the user texture's pixels are saved; any other texture is found again by name.
            if (texture.name == USER_TEXTURE) {
                data.textureData = ((Texture2D)texture).EncodeToPNG();
            }
        }
        // Without a decoration object, the three child fields stay null.
        if (slimer.childObject != null) {
            data.childObjectName = GameUtils.CleanObjName(slimer.childObject.name);
            data.childMaterialNames = Array.ConvertAll(slimer.childMaterials, m => GameUtils.CleanObjName(m.name));
            data.childMaterialColors = Array.ConvertAll(slimer.childMaterials, m => m.color);
        }
        data.audioMoveClip = slimer.audioSlimeMove.clip.name;
        data.audioStartClip = slimer.audioSlimeStart.clip.name;
        data.audioStopClip = slimer.audioSlimeStop.clip.name;
        return data;
    }

    public void Apply(Slimer slimer) {
        foreach (var field in SettingFields()) {
            typeof(Slimer).GetField(field.Name).SetValue(slimer, field.GetValue(this));
        }
        // Stays null when textureName is empty, which leaves the slime with no texture.
        Texture2D texture = null;
        if (textureName == USER_TEXTURE) {
            // 2x2 is only the starting size, since LoadImage resizes the texture to the PNG. The
            // name is set so that a later FromSlimer recognizes the texture and saves its pixels
            // again.
            texture = new Texture2D(2, 2);
            texture.LoadImage(textureData);
            texture.name = USER_TEXTURE;
        } else if (!string.IsNullOrEmpty(textureName)) {
            texture = Resources.Load<Texture2D>("Textures/" + textureName);
        }
        slimer.GetComponent<MeshRenderer>().material.mainTexture = texture;
        ApplyChildren(slimer);
        ApplyAudio(slimer);
    }

    /// <summary>
    /// Sets the decoration settings, prefab and materials; the objects are made by the slimer.
    /// </summary>
    public void ApplyChildren(Slimer slimer) {
        // These four are set here too, so ApplyChildren works when called on its own.
        slimer.childCount = childCount;
        slimer.childScale = childScale;
        slimer.allowChild3dRotation = allowChild3dRotation;
        slimer.allowChildStretch = allowChildStretch;
        // No prefab name means no decorations: childObject is null and the material array is empty
        // rather than null.
        if (string.IsNullOrEmpty(childObjectName)) {
            slimer.childObject = null;
            slimer.childMaterials = new Material[0];
            return;
        }
        slimer.childObject = Resources.Load<GameObject>("Children/" + childObjectName);
        slimer.childMaterials = new Material[childMaterialNames.Length];
        for (int i = 0; i < childMaterialNames.Length; i++) {
            // Each material is a copy of the loaded one, renamed without Instantiate's "(Clone)"
            // suffix so FromSlimer stores the same name, then given its saved colour.
            var material = UnityEngine.Object.Instantiate(Resources.Load<Material>("Materials/" + childMaterialNames[i]));
            material.name = childMaterialNames[i];
            material.color = childMaterialColors[i];
            slimer.childMaterials[i] = material;
        }
    }

    public void ApplyAudio(Slimer slimer) {
        slimer.audioSlimeMove.clip = Resources.Load<AudioClip>("Audio/" + audioMoveClip);
        slimer.audioSlimeStart.clip = Resources.Load<AudioClip>("Audio/" + audioStartClip);
        slimer.audioSlimeStop.clip = Resources.Load<AudioClip>("Audio/" + audioStopClip);
    }
}
