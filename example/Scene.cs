/*
 * Builds the game's object tree in code from the Objects table, one entry per object, so the
 * game's scripts can find the names and components they look up. Entries are created in table
 * order, attached to the object already built for their parent path, and given their listed
 * components by type name through ComponentTypes. Build then places the cameras, sizes the slime
 * list, and gives the slime its material and audio clips. Slimer is added only once those are set,
 * and EngineHost.Awake runs last with the whole tree in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Lean;

/// <summary>
/// Builds the objects that the game's scripts look up, as Unity's scene would hold them: names and
/// components only, no layout or art.
/// </summary>
public static class Scene {
    // path (parents first) and the components on it; objects under a canvas get a RectTransform
    static readonly string[] Objects = {
        "LeanTouch: LeanTouch", "EventSystem: EventSystem",
        "MainCamera: Camera", "TxCamera: Camera", "RecCamera: Camera",
        "PointLight: Light", "DirectionalLight: Light", "ChildrenDirectionalLight: Light", "Bowl",
        "Canvas: Canvas", "Canvas/Background>>>>>>>>>>>>>>>", "Canvas/BowlBlockers",
        "Canvas/ListButton: Button", "Canvas/ListButton/Icon: RawImage", "Canvas/ListButton/Label: Text",
        "Canvas/ListButton/PriceText: Text", "Canvas/ListButton/LockedBadge", "Canvas/ListButton/AvailableBadge",
        "Canvas/ListButton/DeleteButton: Button",
        "Canvas/CreateButton: Button", "Canvas/SelectionRow", "Canvas/SelectionHeader",
        "Canvas/SelectionHeader/Title: Text", "Canvas/SelectionHeader/Icon: RawImage",
        "Canvas/SlimeSelectPanel", "Canvas/SlimeSelectPanel/SlimeScroll: ScrollRect",
        "Canvas/SlimeSelectPanel/SlimeScroll/SlimeGrid: VerticalLayoutGroup",
        "Canvas/RecPanel", "Canvas/RecPanel/RecButton: Button Animator",
        "Canvas/InfoPanel: Animator", "Canvas/InfoPanel/CreditText: Text",
        "Canvas/OnboardPanel: Animator", "Canvas/OnboardPanel/DemoFinger",
        "Canvas/SharePanel", "Canvas/SharePanel/ShareImage: RawImage",
        "Canvas/WaitPanel", "Canvas/WaitPanel/ProgressBar",
        "Canvas/WaitPanel/ProgressBar/Step1: Image", "Canvas/WaitPanel/ProgressBar/Step2: Image",
        "Canvas/WaitPanel/ProgressBar/Step3: Image", "Canvas/WaitPanel/ProgressBar/Step4: Image",
        "Canvas/BusyPanel", "Canvas/SavePanel", "Canvas/SavePanel/FilenameInput: InputField",
        "Canvas/FunAreaPanel", "Canvas/FunAreaPanel/GuessAvailBadge", "Canvas/FunAreaPanel/GuessAvailableCounter: Text",
        "Canvas/FunAreaPanel/GuessUnavailableIndicator", "Canvas/FunAreaPanel/GuessTimer: Text",
        "Canvas/GuessUnavailablePanel", "Canvas/GuessUnavailablePanel/DescriptionAward",
        "Canvas/GuessUnavailablePanel/AwardButton: Button", "Canvas/GuessAwardedPanel", "Canvas/GuessCancelPanel",
        "Canvas/ElementUnavailablePanel", "Canvas/ElementUnavailablePanel/ProtoText",
        "Canvas/ElementUnavailablePanel/ChildrenText", "Canvas/ElementUnavailablePanel/ProtoNewTimer: Text",
        "Canvas/NotificationPanel", "Canvas/NotificationPanel/Message: Text",
        "Canvas/GreenScreenOnboardPanel", "Canvas/ShareOnboardPanel",
        "Canvas/SlimeLockedPanel", "Canvas/SlimeLockedPanel/PriceText: Text", "Canvas/SlimeLockedPanel/CreditSlider: Slider",
        "Canvas/SlimeLockedPanel/AwardButton: Button",
        "Canvas/SlimeAvailablePanel", "Canvas/SlimeAvailablePanel/AvailableImage: RawImage",
        "Canvas/SlimeAvailablePanel/PriceText: Text", "Canvas/SlimeAvailablePanel/BuyButton: Button",
        "Canvas/SlimeAwardedPanel", "Canvas/SlimeAwardedPanel/AvailableImage: RawImage",
        "Canvas/SlimeDeletePanel", "Canvas/SlimeDeletePanel/DeleteImage: RawImage", "Canvas/SlimeDeletePanel/YesButton: Button",
        "Canvas/TrainSelectSlimePanel", "Canvas/SlimeAvailBadge",
        "Canvas/RatePanel", "Canvas/RatePanel/RateStarPanel", "Canvas/RatePanel/RateStarPanel/RateStars",
        "Canvas/RatePanel/RateStarPanel/RateStars/Star1: Button", "Canvas/RatePanel/RateStarPanel/RateStars/Star2: Button",
        "Canvas/RatePanel/RateStarPanel/RateStars/Star3: Button", "Canvas/RatePanel/RateStarPanel/RateStars/Star4: Button",
        "Canvas/RatePanel/RateStarPanel/RateStars/Star5: Button",
        "Canvas/RatePanel/RateStarPanel/RateDoneButton: Button", "Canvas/RatePanel/RateStarPanel/RateDoneButton/Text: Text",
        "Canvas/RatePanel/RateFeedbackPanel", "Canvas/RatePanel/RateFeedbackPanel/FeedbackInput: InputField",
        "Canvas/RatePanel/RateThanksPanel",
        "Canvas/CreatePanel", "Canvas/CreatePanel/CreateProtoPanel", "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable1Day: Button",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable1Day/UnavailableBadge",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable1Day/NewBadge",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable2Day: Button",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable2Day/UnavailableBadge",
        "Canvas/CreatePanel/CreateProtoPanel/ProtosScrollRect/Protos/ProtoUnavailable2Day/NewBadge",
        "Canvas/CreatePanel/CreateColorPanel",
        "Canvas/CreatePanel/CreateChildrenPanel", "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect ",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable1Day: Button",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable1Day/UnavailableBadge",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable1Day/NewBadge",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable2Day: Button",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable2Day/UnavailableBadge",
        "Canvas/CreatePanel/CreateChildrenPanel/ChildrenScrollRect /Children/ChildUnavailable2Day/NewBadge",
        "Canvas/CreatePanel/CreateLabelPanel", "Canvas/CreatePanel/CreateLabelPanel/SlimeImage: RawImage",
        "Canvas/CreatePanel/CreateLabelPanel/LabelInput: InputField",
        "Canvas/CreatePanel/CreateLabelPanel/CreateLabelOkButton: Button", "Canvas/CreatePanel/CreateLabelPanel/CreateLabelSkipButton: Button",
        "Canvas/CreatePanel/DisplayText: Text",
        "Canvas/CreatePanel/CreateDonePanel", "Canvas/CreatePanel/CreateDonePanel/DoneSlimeImage: RawImage",
        "Canvas/CreatePanel/CreateDonePanel/LabelBackground", "Canvas/CreatePanel/CreateDonePanel/LabelText: Text",
        "Canvas/CreatePanel/CreateSharePanel", "Canvas/CreatePanel/CreateSharePanel/CreateShareImage: RawImage",
        "Canvas/CreatePanel/StirSlimePanel", "Canvas/CreatePanel/StirSlimePanel/StirSlider: Slider",
        "Canvas/CreatePanel/StirSlimePanel/Titles", "Canvas/CreatePanel/StirSlimePanel/Titles/TextProto: Text",
        "Canvas/CreatePanel/StirSlimePanel/Titles/TextColor: Text", "Canvas/CreatePanel/StirSlimePanel/Titles/TextChildren: Text",
        "Canvas/CreatePanel/CreateStirExamplePanel",
        "RecordCutoutCanvas: Canvas", "RecordCutoutCanvas/RecordPanel", "RecordCutoutCanvas/RecordPanel/ScreenCap: RawImage",
        "RecordCutoutCanvas/RecordPanel/RecordFinger", "RecordCutoutCanvas/RecordPanel/RecordFingerPoke",
        "RecordCutoutCanvas/RecordPanel/RecordBorderTR", "RecordCutoutCanvas/RecordPanel/RecordBorderBL",
        "RecordCutoutCanvas/RecordPanel/RecordFrames", "RecordCutoutCanvas/RecordPanel/RecordFrames/Frame1",
        "RecordCutoutCanvas/RecordPanel/RecordFrames/Frame2", "RecordCutoutCanvas/RecordPanel/RecordFrames/Frame3",
        "RecordCutoutCanvas/RecordPanel/CreateRecordPanel", "RecordCutoutCanvas/RecordPanel/CreateRecordPanel/LabelText: Text",
        "RecordCutoutCanvas/RecordPanel/CreateRecordPanel/LabelBackground",
        "RecordCutoutCanvas/RecordPanel/CreateRecordPanel/DoneSlimeImage: RawImage",
        "RecordCutoutCanvas/RecordPanel/PlayRecordPanel", "RecordCutoutCanvas/RecordPanel/PlayRecordPanel/LabelBackground",
        "RecordCutoutCanvas/RecordPanel/PlayRecordPanel/SlimeLabel: Text",
        "Slime: MeshFilter MeshRenderer AudioSource AudioSource AudioSource AudioSource AudioSource AudioSource AudioSource GuessingGame Slimer",
        "Slime/SlimeChildren",
    };

    /// <summary>
    /// Every component name used in Objects must be here. Build looks each one up by the type's
    /// short Name, and an unlisted name throws KeyNotFoundException.
    /// </summary>
    static readonly Type[] ComponentTypes = {
        typeof(LeanTouch), typeof(EventSystem), typeof(Camera), typeof(Light), typeof(Canvas), typeof(Button),
        typeof(RawImage), typeof(Text), typeof(Image), typeof(Slider), typeof(InputField), typeof(ScrollRect),
        typeof(VerticalLayoutGroup), typeof(Animator), typeof(MeshFilter), typeof(MeshRenderer), typeof(AudioSource),
        typeof(GuessingGame), typeof(Slimer),
    };

    /// <summary>
    /// Clip names for the slime's seven AudioSources, handed out by index in the order
    /// GetComponents returns the sources: the first gets "move", the seventh "pour".
    /// </summary>
    static readonly string[] AudioClips = { "move", "start", "stop", "bubble", "pop", "drip", "pour" };

    /// <summary>
    /// Forgets any earlier game, builds the scene with its data in dataDir and calls Awake. Returns
    /// the slime object.
    /// </summary>
    public static GameObject Build(string dataDir) {
        // After the engine host is reset, persistentDataPath points at dataDir before any
        // component exists. So whatever the game reads or writes there, during Awake and
        // afterwards, goes under dataDir.
        EngineHost.Reset();
        Application.persistentDataPath = dataDir;
        // Maps short type name to type, so "Button" in a table line resolves to typeof(Button).
        var types = new Dictionary<string, Type>();
        foreach (var type in ComponentTypes) {
            types[type.Name] = type;
        }
        // Maps full path to object. A child's parent must already be in here, so the table lists
        // parents before children.
        var made = new Dictionary<string, GameObject>();
        foreach (string line in Objects) {
            // "Canvas/ListButton: Button" gives the path "Canvas/ListButton" and " Button", whose
            // leading space the split on ' ' below drops. An entry without ':' gets no components.
            string[] parts = line.Split(':');
            string path = parts[0];
            // The name is the text after the last '/' and the parent path the text before it, so
            // "Canvas/ListButton/Icon" makes "Icon" under "Canvas/ListButton". With no '/', slash
            // is -1 and the whole path names a root object.
            int slash = path.LastIndexOf('/');
            // Both canvases and everything under them get a RectTransform at creation instead of a
            // plain Transform.
            bool isUI = path.StartsWith("Canvas") || path.StartsWith("RecordCutoutCanvas");
            var obj = isUI ? new GameObject(path.Substring(slash + 1), typeof(RectTransform)) : new GameObject(path.Substring(slash + 1));
            if (slash >= 0) {
                // With worldPositionStays false, the child keeps its local position, rotation and
                // scale as made rather than having them adjusted for the parent.
                obj.transform.SetParent(made[path.Substring(0, slash)].transform, false);
            }
            if (parts.Length > 1) {
                foreach (string typeName in parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                    // Only the slime's line names Slimer, and it is the last name there. The break
                    // leaves Slimer for the AddComponent that follows once the material and clips
                    // are set.
                    if (typeName == "Slimer") {
                        break; // added last, once the slime's other parts are set
                    }
                    // A repeated name is added again each time, which is how the slime gets seven
                    // AudioSources.
                    obj.AddComponent(types[typeName]);
                }
            }
            // Keyed by full path, so repeated names such as PriceText under ListButton,
            // SlimeLockedPanel and SlimeAvailablePanel stay separate in this dictionary.
            made[path] = obj;
        }
        foreach (var name in new[] { "MainCamera", "TxCamera", "RecCamera" }) {
            // All three cameras sit at z = -10, facing along +z toward the origin, where the slime
            // is made.
            made[name].transform.position = new Vector3(0, 0, -10);
        }
        made["TxCamera"].GetComponent<Camera>().backgroundColor = Color.gray;
        made["RecCamera"].GetComponent<Camera>().backgroundColor = new Color(0.2f, 0.6f, 0.9f);
        made["Canvas/OnboardPanel/DemoFinger"].transform.localScale = Vector3.one;

        // the slime list's rows stack as its layout group would place them
        var grid = (RectTransform)made["Canvas/SlimeSelectPanel/SlimeScroll/SlimeGrid"].transform;
        // At 8000 high with 50 units of padding at top and bottom, 7900 remain, which is room for
        // 17 rows of 450.
        grid.sizeDelta = new Vector2(1080, 8000);
        grid.GetComponent<VerticalLayoutGroup>().padding = new RectOffset() { top = 50, bottom = 50 };
        ((RectTransform)made["Canvas/SelectionHeader"].transform).sizeDelta = new Vector2(1080, 150);
        ((RectTransform)made["Canvas/SelectionRow"].transform).sizeDelta = new Vector2(1080, 450);

        // From here on, the slime's parts are filled in before Slimer is added.
        var slime = made["Slime"];
        // A new Material is made from the loaded one, so setting its texture changes this copy and
        // leaves the loaded asset as it was.
        var material = new Material(Resources.Load<Material>("Materials/Slime"));
        // The slime starts with the blank texture; SlimeData.Apply later sets mainTexture from a
        // loaded slime's data.
        material.mainTexture = Resources.Load<Texture2D>("Textures/blank");
        slime.GetComponent<MeshRenderer>().material = material;
        var sources = slime.GetComponents<AudioSource>();
        // The loop runs over the sources found, so each index needs a name in AudioClips; the
        // seven sources meet seven names.
        for (int i = 0; i < sources.Length; i++) {
            sources[i].clip = Resources.Load<AudioClip>("Audio/" + AudioClips[i]);
        }
        // Only the first source, the one given "move", loops.
        sources[0].loop = true;
        // Slimer comes last, after the renderer's material and the sources' clips are in place.
        slime.AddComponent<Slimer>();
        // Awake for the whole tree runs once, after every object and component above exists.
        EngineHost.Awake();
        // Host takes the Slimer component from this object.
        return slime;
    }
}
