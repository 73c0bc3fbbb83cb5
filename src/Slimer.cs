/*
 * Simulates a touchable slime on a 41x41 grid mesh and runs the app around it. Update turns
 * touches, plus a scripted onboarding finger, into vertex moves written to one of two swapped
 * buffers. It then damps velocities, relaxes spring constraints and uploads the mesh with
 * corrected normals and refraction UVs; Init must have built the grid first. LateUpdate keeps up
 * to 20 low-rate captures that RenderGif turns into a share GIF. The rest drives the slime list,
 * credits, ads, rating, timed unlocks with notifications, and a staged create flow whose
 * coroutines override physics settings and restore them in finally blocks.
 */
using UnityEngine;
using System.Collections;
using DeadMosquito.AndroidGoodies;
using System.Linq;
using UnityEngine.Advertisements;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using System.IO;
using Facebook.Unity;
using Moments;
using Moments.Encoder;
using UnityEngine.Analytics;
using Lean;
using Tastybits.NativeGallery;
using System.Runtime.Serialization;
using Firebase;
using Firebase.Analytics;
using Firebase.Messaging;

public class Slimer : MonoBehaviour {
    /// <summary>
    /// Shared by every Slimer. ChildObjectCount keeps all children at High and a third of them
    /// otherwise. OnSave refuses to run unless this is High, so saved slimes keep the full child
    /// count.
    /// </summary>
    public static RenderQuality renderQuality = RenderQuality.High;
    /// <summary>
    /// Name that SlimeNameToElement falls back to, and that create mode and slime deletion reset
    /// to. If no list entry has this name, SlimeNameToElement throws.
    /// </summary>
    public const string DEFAULT_SLIME_NAME = "_default";
    /// <summary>
    /// OnCreateStart shows a video ad when the stored create counter equals this value minus one,
    /// then advances the counter modulo this value. So an ad can come on every third create start.
    /// </summary>
    const int AD_CREATE_COUNTER_MAX = 3;
    /// <summary>
    /// Modulus of the slime-change ad counter. OnBeforeChangeSlime shows an ad only when that
    /// counter equals 5, so at most one change in six shows an ad.
    /// </summary>
    const int AD_CHANGE_COUNTER_MAX = 6;
    /// <summary>
    /// Minimum minutes between ads, checked by IsAdAllowed; the editor divides it by 15, giving 6
    /// seconds. It is also the delay HandleAdResult adds to nextAllowedAwardTime after a failed ad.
    /// </summary>
    const float AD_DELAY_MINUTES = 1.5f;

    //********** Public properties
    // These are assigned a default value, but can be set in the editor
    [Header("Physics")]

    [Tooltip("The rate in which the particle speed decays")]
    [Range(0f, 1f)]
    public float velocityDecay = 0.010f;

    [Tooltip("The value in which the particle stretch affects speed")]
    [Range(0f, 1f)]
    public float stretchFactor = 0.49f;

    [Range(0f, 1f)]
    [Tooltip("Controls the overall physics speed")]
    public float physicsSpeed = 1f;

    [Tooltip("The material tightness (the tighter the bouncier)")]
    [Range(0f, 2f)]
    public float tightnessFactor = 1f;

    [Tooltip("If true, vertices held by the finger are not affected by stretching forces")]
    public bool isFixedDuringSwipe = true;

    [Tooltip("lower the value in order to limit the max distance between a particle and its neighbors")]
    [Range(0f, 1f)]
    public float relativeMovementConstraint = 0.2f;

    [Tooltip("the finger press power (negative values will raise the affected vertices")]
    [Range(-3f, 3f)]
    public float fingerPressStrength = 0.5f;

    [Tooltip("The size of the area directly affected by the finger")]
    [Range(0.2f, 4f)]
    public float fingerRadius = 1f;

    [Tooltip("The effect strength on the area affected by the finger")]
    [Range(0f, 2f)]
    public float fingerStrength = 1f;

    /// <summary>
    /// Only LightRotate is handled, in ApplySpecialEffects, which turns the active light once
    /// around every 4 seconds.
    /// </summary>
    public SpecialEffect specialEffect;

    [Tooltip("The amount of refraction - use for transparent materials. 0 means no refraction")]
    [Range(-2f, 2f)]
    public float refractionLevel = 0;

    [Tooltip("If true, random initial push forces will be set when the slime is first shown. This can prevent an unrealistic flat look")]
    public bool applyInitialForces = false;

    [Header("Colors")]

    [Tooltip("The scene's ambient color. Lighter colors can produce less shadow and an overall flatter look")]
    public Color ambientLightColor;

    /// <summary>
    /// Compared in editor frames by Update with lastOverrideTextureHue. Turning it on recolors the
    /// texture from textureOverrideColor; turning it off restores the default hue.
    /// </summary>
    public bool overrideTextureHue = false;
    public Color textureOverrideColor;

    [Header("Finger behavior")]

    [Tooltip("If true, less flip artifacts will appear (but slime movement is more limited)")]
    public FlipProtectionLevel flipProtectionLevel;

    [Tooltip("Stickiness will cause the material to bounce up when the finger is up")]
    [Range(0f, 1f)]
    public float materialStickiness = 0;

    [Header("Bubbles")]
    [Tooltip("Sticky bubble remain until they are popped by the user")]
    public bool isStickyBubble = false;

    [Range(0f, 1f)]
    [Tooltip("The amount of random bubbles")]
    public float bubbleFrequency = 0;

    [Header("Audio")]
    [Range(0.3f, 0.98f)]
    public float movementSoundDecayDuration = 0.8f;

    /// <summary>
    /// When true, each new touch plays audioSlimeStart unless it is already playing.
    /// </summary>
    public bool isStartAudioPlaying = false;

    /// <summary>
    /// Base number of child objects; ChildObjectCount divides it by 3 below High quality, so 1000
    /// becomes 333.
    /// </summary>
    public int childCount = 1000;

    [Range(0.1f, 10f)]
    public float childScale = 1f;

    [Header("Child Objects")]
    [ContextMenuItem("Generate", "CreateAllChildObjects")]
    public GameObject childObject; // optional GameObject to shoot per-finger
    /// <summary>
    /// CreateChildObjects clones each entry and the clone replaces the entry, with its render queue
    /// lowered by its index. A null entry stops child creation with a warning.
    /// </summary>
    public Material[] childMaterials;

    public bool allowChild3dRotation;
    public bool allowChildStretch;
    //**********

    //********** Local vars

    // mesh grid dimensions
    [NonSerialized]
    public int xmax = 41, ymax = 41;
    /// <summary>
    /// The grid spans xSize by ySize local units centred on the origin, so 41 vertices per side are
    /// 10/40 = 0.25 apart. relativeMovementConstraint and the UV mapping in CalculateRefractions
    /// scale by these sizes.
    /// </summary>
    [NonSerialized]
    public float xSize = 10f, ySize = 10f;

    // slightly modified versions of the original mesh and vectors used for calculations
    Vector3[] newPos1;
    /// <summary>
    /// newPos1 and newPos2 are the two vertex buffers. newPos and prevPos alias them, and Update
    /// swaps the aliases so each pass reads the last result from prevPos and writes the next into
    /// newPos without allocating.
    /// </summary>
    Vector3[] newPos2;

    /// <summary>
    /// Rest positions set once by Init: a flat grid with a shallow dome and a sine ripple in z.
    /// AddConstraint measures rest lengths from them, and children pick their spots from them.
    /// </summary>
    [NonSerialized]
    public Vector3[] origPos;
    /// <summary>
    /// Points at whichever buffer holds the previous result; only the swaps in Update reassign it.
    /// </summary>
    [NonSerialized]
    public Vector3[] prevPos;
    /// <summary>
    /// Points at the buffer being written. RecalcNormals copies it into the mesh and
    /// ChildSlime.Update reads it, so after Update it holds the frame's final shape.
    /// </summary>
    [NonSerialized]
    public Vector3[] newPos;
    /// <summary>
    /// Rebuilt by CalculateRefractions from newPos each frame while refraction is on; it is
    /// separate from the plain grid UVs Init assigns.
    /// </summary>
    Vector2[] uvs; // used for refraction shader
    /// <summary>
    /// Init fills every entry with blue before assigning the array to the mesh.
    /// </summary>
    Color[] colors; // used for texture effects (e.g. highlight)

    // faster access to lib vars
    [NonSerialized]
    public int xmid, ymid;

    // This will be constructed in the Init method based on the above vars
    int[] tris;

    [NonSerialized]
    public Mesh mesh; // the cached mesh object

    /// <summary>
    /// Per-vertex simulation state, indexed like the position arrays (y * xmax + x). It holds
    /// velocity, fixed and bubble flags, and the constraints owned by that vertex.
    /// </summary>
    [NonSerialized]
    public VectorData[] vecData;

    // General light scene
    [NonSerialized]
    public Light slimelight; // the selected light
    [NonSerialized]
    public Light childLight;
    [NonSerialized]
    public Light PointLight;
    [NonSerialized]
    public Light DirectionalLight;
    /// <summary>
    /// Reset to 0 at the start of each Update and raised by finger movement or a shake, so the loop
    /// sound fades when nothing moves.
    /// </summary>
    private float targetSlimeMoveAudioVol; // used for dynamic updates to the loop sound depending on the squash behavior

    // local vars for calculations
    private float physicsStrength;
    // local var used for dynamic external manipulation of the physics speed
    private float currentPhysicsSpeed = 1;

    // list of children slime objects
    [NonSerialized]
    public List<ChildSlime> children;

    // a dictionary keeping track of all fingers, used to make sure constant swiping behavior along frames
    Dictionary<int, FingerData> fingerDataDict;

    Transform canvas;

    Transform BowlBlockers;
    Transform RecordBorderTR;
    Transform RecordBorderBL;

    /*** UI Slime selectoion panel ***/
    GameObject ListButton;
    GameObject CreateButton;
    GameObject SelectionRow;
    GameObject SelectionHeader;

    GameObject SharePanel;
    GameObject ShareImage;

    GameObject SlimeSelectPanel;
    GameObject GreenScreenOnboardPanel;

    GameObject ShareOnboardPanel;

    GameObject CreateLabelPanel;

    GameObject NotificationPanel;
    GameObject FunAreaPanel;
    GameObject GuessUnavailablePanel;
    GameObject GuessAwardedPanel;
    GameObject GuessAvailBadge;
    GameObject ElementUnavailablePanel;
    GameObject CreateChildrenPanel;
    GameObject GuessUnavailableIndicator;
    GameObject SlimeAwardedPanel;
    GameObject WaitPanel;
    GameObject BusyPanel;
    GameObject OnboardPanel;
    GameObject DemoFinger;

    /// <summary>
    /// Value of framesCaptured at the last capture that saw a real touch. Capturing continues until
    /// 3 frames past this or past MAX_RENDER_FRAMES, whichever is later.
    /// </summary>
    int lastRecordFingerActiveFrame;

    GameObject RecordPanel;
    GameObject SavePanel;

    /// <summary>
    /// Header objects keyed by lower-cased category name; CreateSlimeList fills it and
    /// OnChangeCategory looks headers up in it.
    /// </summary>
    Dictionary<string, GameObject> categories;
    List<SlimeUIElement> slimeListElems;

    GameObject SlimeLockedPanel;
    GameObject SlimeAvailablePanel;
    GameObject RatePanel;
    GameObject SlimeAvailBadge;
    GameObject TrainSelectSlimePanel;
    GameObject SlimeDeletePanel;

    /*** UI Create panel ***/
    GameObject CreatePanel;
    GameObject InfoPanel;
    GameObject PlayPanel;

    const int NEW_PROTO_COUNT = 2;
    /// <summary>
    /// One entry per time-locked button found in Awake. UpdateNewProtoData refreshes their
    /// countdowns each frame, and ScheduleNotifications schedules one notification per distinct
    /// lock-day count.
    /// </summary>
    List<UnavailableElementData> UnavailableElements;

    // Capture rendering

    GameObject CreateStirExamplePanel;

    GameObject CreateRecordPanel;
    GameObject PlayRecordPanel;

    [NonSerialized]
    public GameObject Bowl;
    [NonSerialized]
    public GameObject SlimeChildren;

    RawImage ScreenCap;
    RectTransform RecordFinger;
    RectTransform RecordFingerPoke;
    Animator InfoPanelAnim;
    Animator RecButtonAnim;
    Slider StirSlider;
    Text CreditText;
    Text GuessTimerText;
    Text ProtoNewTimerText;
    Text GuessAvailableCounter;

    Transform SlimeGrid;
    Transform ProgressBar;
    Transform RecordFrames;
    Transform RecordCutoutCanvas;

    Camera TxCamera;
    Camera RecCamera;

    /// <summary>
    /// Frames of the last GIF. While the share panel is open, Update rotates through them every 0.2
    /// seconds as a preview.
    /// </summary>
    Queue<Texture2D> shareImages;
    float lastShareImageSwapTime;

    /// <summary>
    /// Count of LateUpdate captures in the current recording run. It is reset to 0 after 5 idle
    /// seconds and by each RenderGif frame.
    /// </summary>
    int framesCaptured;
    /// <summary>
    /// Ring of at most MAX_RENDER_FRAMES captures; once full, LateUpdate dequeues the oldest and
    /// reuses its texture.
    /// </summary>
    Queue<SlimeCaptureFrame> captureFrames;

    /// <summary>
    /// Smoothed frame time from Update; GetRoundedFPS buckets its inverse for analytics.
    /// </summary>
    float avgFrameDuration;
    float lastFpsCounterDisplay;
    /// <summary>
    /// Each second of slime movement pays MOVEMENT_CREDIT (see CalculateCredits). Each lifted real
    /// touch pays FINGER_UP_CREDIT, at most once per half second (see Update).
    /// </summary>
    const float MOVEMENT_CREDIT_SECONDS = 1f;

    const int MOVEMENT_CREDIT = 220;
    const int FINGER_UP_CREDIT = 120;

    /// <summary>
    /// Stored as appVersion in Start; a lower stored value triggers the one-time migrations there.
    /// </summary>
    const float CURRENT_VERSION = 3f;
    /// <summary>
    /// 200 ms per GIF frame matches the 0.2-second gap between LateUpdate captures, so 20 frames
    /// play back as about 4 seconds.
    /// </summary>
    const int GIF_FRAME_DELAY_MS = 200;
    const int MAX_RENDER_FRAMES = 20;

    /// <summary>
    /// Set 90 seconds ahead by HandleAdResult when an ad fails.
    /// </summary>
    float nextAllowedAwardTime;

    /// <summary>
    /// List element named sticky-blue, taken in CreateSlimeList for the tutorial buy and select
    /// handlers; it stays null if the list lacks that name.
    /// </summary>
    SlimeUIElement trainSlime;

    //Onboarding

    //demo finger
    LeanFinger demoFinger;

    [NonSerialized]
    public Camera MainCamera;

    /// <summary>
    /// Seconds of movement not yet paid out. CalculateCredits pays one MOVEMENT_CREDIT per whole
    /// second and keeps the remainder.
    /// </summary>
    float subCredit;
    /// <summary>
    /// Balance mirrored to the PlayerPrefs key credits by every AddCredits call.
    /// </summary>
    int credits;
    float lastFingerUpCreditTime;
    /// <summary>
    /// Seconds of credited movement this session. It gates the FirstFPS event and the rating
    /// prompt, and is zeroed when the prompt opens.
    /// </summary>
    float slimeMoveTime;

    /// <summary>
    /// Balance at the last Pop animation; AddCredits pops again when credits climb more than 1100
    /// past it.
    /// </summary>
    int lastPopCredits = 0;
    int rateResult;

    /// <summary>
    /// Blocks overlapping CreateChildObjects runs; the early exits and the normal end of that
    /// method clear it.
    /// </summary>
    bool isChildCreationRunning;
    /// <summary>
    /// True when the last CalculateRefractions pass ran with refraction on. It makes one more pass
    /// run after refractionLevel drops to 0, resetting the UVs to the plain grid.
    /// </summary>
    bool isRefractionChanged;
    /// <summary>
    /// Set in InitApp when no FirstRunTime was stored; cleared after the FirstFPS event has been
    /// sent once.
    /// </summary>
    bool isFirstRun;
    /// <summary>
    /// True from OnCreateAfterAd until OnCreateDone or OnCreateCancel. Every create coroutine loop
    /// checks it and breaks when it turns false.
    /// </summary>
    bool isCreateActive;
    /// <summary>
    /// Set by which proto handler was used. It decides whether the children step also takes the
    /// child slime's audio, and whether physics speed is pulled 70% rather than 30% toward the
    /// child's.
    /// </summary>
    bool allowCreateChildOverride;
    /// <summary>
    /// Last override state and colour that ChangeTextureHueSaturation applied. Update compares
    /// against them so the editor recolors only when the inspector values change.
    /// </summary>
    bool lastOverrideTextureHue;
    Color lastTextureOverrideColor;

    /// <summary>
    /// Average hue of the texture as loaded, the reference that every hue shift is measured from.
    /// </summary>
    [NonSerialized]
    public float defaultTextureHue;
    [NonSerialized]
    public float currentTextureHue;
    [NonSerialized]
    public float initialCameraSize;
    /// <summary>
    /// HSV triple for each pixel of the original texture. ChangeArrayHueSaturation rebuilds pixels
    /// from these, so repeated shifts do not accumulate.
    /// </summary>
    [NonSerialized]
    public float[][] defaultHSVs;

    /// <summary>
    /// Start fills the seven AudioSource fields from this object's AudioSource components by index.
    /// The components must stay in the order move, start, stop, bubble, pop, drip, pour.
    /// </summary>
    [NonSerialized]
    public AudioSource audioSlimeMove;
    [NonSerialized]
    public AudioSource audioSlimeStart;
    [NonSerialized]
    public AudioSource audioSlimeStop;
    [NonSerialized]
    public AudioSource audioBubble;
    [NonSerialized]
    public AudioSource audioBubblePop;
    [NonSerialized]
    public AudioSource audioDrip;
    [NonSerialized]
    public AudioSource audioPour;

    /// <summary>
    /// Start of the unlock clock: each time-locked element opens lockDays after it. The editor
    /// LeftShift shortcut moves it back to unlock early.
    /// </summary>
    [NonSerialized]
    public DateTime firstRunTime;

    /// <summary>
    /// Last time LateUpdate saw a real touch, or a capture run was still building toward 20 frames.
    /// Once 5 seconds pass beyond it, the capture count restarts.
    /// </summary>
    float lastRecordActiveTime;
    string slimeMoveClipName;
    string displayLabel;
    /// <summary>
    /// Name of the current create stage (ProtoSelect, ProtoStir, ColorSelect, GreenSelect,
    /// ColorStir, ChildrenSelect, ChildrenStir, LabelSelect); it is sent with the CreateCancel
    /// event.
    /// </summary>
    string createState;
    string shareImagePath;
    string shareAnalyticsName;
    UnavailableElementData CurrentUnavailableElement;
    /// <summary>
    /// Time an ad was last started; IsAdAllowed measures the gap from it.
    /// </summary>
    DateTime lastAdTime;
    AppState appState;
    GuessingGame guessingGame;
    /// <summary>
    /// Working pixel buffer of the readable texture copy. ChangeArrayHueSaturation overwrites it
    /// and SetGreenscreen blends user images with it, so its length must equal that of defaultHSVs.
    /// </summary>
    Color[] reusablePixels;
    string createProto;
    string createChild;
    string guessStatus;
    /// <summary>
    /// LateUpdate captures at most once per 0.2 seconds of game time, measured from this.
    /// </summary>
    float lastframeCaptureTime;
    /// <summary>
    /// Hue chosen in the create flow; it is -1 until a colour is picked and is only sent to
    /// analytics.
    /// </summary>
    float createColor;
    AppTimer appTimer;
    /// <summary>
    /// Replaced by every ChangeSlime. A running CreateChildObjects compares it with the value it
    /// started with and stops when they differ.
    /// </summary>
    Guid instanceGuid;

    /// <summary>
    /// Layers for icon renders and live captures; the Cutout layer list is used for the framed
    /// share images.
    /// </summary>
    public static readonly List<string> slimeRenderLayers = new List<string>() { "Default", "ChildAddIn" };
    public static readonly List<string> slimeRecordRenderLayers = new List<string>() { "Cutout" };

    /// <summary>
    /// Each of its ActiveTests produces an AppInitTest event in InitApp.
    /// </summary>
    ProductTester productTester;

    /// <summary>
    /// Header text substitutions used by CreateSlimeList. Names missing here are shown as written,
    /// and the lookup key always stays the untranslated name.
    /// </summary>
    static Dictionary<string, string> categoryTranslations = new Dictionary<string, string>() {
        { "My Slimes", "我的软泥" },
        { "Classic", "经典" },
        { "Magical", "魔法" },
        { "Yucky", "恶心" },
    };

    /// <summary>
    /// Name of the loaded slime; OnSave and OnLoad do nothing while it is blank.
    /// </summary>
    string slimeName = string.Empty;
    /// <summary>
    /// When false, slime costs are read as 0, and the credit panel and its animations are skipped.
    /// </summary>
    bool isCurrencyActive = true;
    string lastShareButtonClicked = string.Empty;

    /// <summary>
    /// Set in Update when a real, non-demo touch moved more than 0.05 local units this frame. The
    /// create coroutines advance their stir progress only while it is true.
    /// </summary>
    bool isFingerActive = false;

    // Highlight shining foil
    float accelerometerUpdateInterval = 1f / 60f;
    /// <summary>
    /// With the 1/60-second interval these give Start a low-pass factor of 1/60. The filtered value
    /// follows the accelerometer slowly, so sudden jolts stand out against it.
    /// </summary>
    float lowPassKernelWidthInSeconds = 1f;
    /// <summary>
    /// Squared once in Start (2 becomes 4) because HandleDeviceShake compares it with a squared
    /// magnitude.
    /// </summary>
    float shakeDetectionThreshold = 2f;
    float lowPassFilterFactor;
    Vector3 lowPassValue;

    /// <summary>
    /// Caches scene objects and UI panels by name and hides most panels. It also prepares cameras,
    /// lights, the Facebook SDK and storage folders, so later methods use the fields without
    /// searching.
    /// </summary>
    private void Awake() {
        appTimer = AppTimer.Instance;
        productTester = new ProductTester();

        var mr = GetComponent<MeshRenderer>();
        // Cloning the material gives this object its own copy, so hue edits and added layers do
        // not change the shared asset.
        mr.material = Instantiate(mr.material);

        //*** Camera ***
        MainCamera = GameObject.Find("MainCamera").GetComponent<Camera>();
        // Kept so create mode can double the camera size and InitPlayMode can restore it.
        initialCameraSize = MainCamera.orthographicSize;
        TxCamera = GameObject.Find("TxCamera").GetComponent<Camera>();
        // The icon and record cameras stay off and are enabled only around each render.
        TxCamera.gameObject.SetActive(false);

        RecCamera = GameObject.Find("RecCamera").GetComponent<Camera>();
        RecCamera.gameObject.SetActive(false);

        canvas = GameObject.Find("Canvas").transform;

        // Parent of all child objects; hiding it hides every child at once.
        SlimeChildren = GameUtils.FindDeepChild(gameObject, "SlimeChildren");

        RecordCutoutCanvas = GameObject.Find("RecordCutoutCanvas").transform;
        RecordFrames = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordFrames");

        RecordPanel = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordPanel").gameObject;
        RecordPanel.SetActive(false);

        ScreenCap = GameUtils.FindDeepChild(RecordCutoutCanvas, "ScreenCap").GetComponent<RawImage>();
        RecordFinger = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordFinger").GetComponent<RectTransform>();
        RecordFingerPoke = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordFingerPoke").GetComponent<RectTransform>();
        RecordBorderTR = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordBorderTR");
        RecordBorderBL = GameUtils.FindDeepChild(RecordCutoutCanvas, "RecordBorderBL");

        CreateRecordPanel = GameUtils.FindDeepChild(RecordCutoutCanvas, "CreateRecordPanel").gameObject;
        PlayRecordPanel = GameUtils.FindDeepChild(RecordCutoutCanvas, "PlayRecordPanel").gameObject;

        GameUtils.FindDeepChild(canvas, "Background>>>>>>>>>>>>>>>").gameObject.SetActive(false);

        ListButton = GameUtils.FindDeepChild(canvas, "ListButton").gameObject;
        ListButton.SetActive(false);
        CreateButton = GameUtils.FindDeepChild(canvas, "CreateButton").gameObject;
        CreateButton.SetActive(false);
        SelectionRow = GameUtils.FindDeepChild(canvas, "SelectionRow").gameObject;
        SelectionRow.SetActive(false);
        SelectionHeader = GameUtils.FindDeepChild(canvas, "SelectionHeader").gameObject;
        SelectionHeader.SetActive(false);
        SlimeGrid = GameUtils.FindDeepChild(canvas, "SlimeGrid");
        ProgressBar = GameUtils.FindDeepChild(canvas, "ProgressBar");

        SharePanel = GameUtils.FindDeepChild(canvas, "SharePanel").gameObject;
        SharePanel.SetActive(false);

        CreatePanel = GameUtils.FindDeepChild(canvas, "CreatePanel").gameObject;
        CreatePanel.SetActive(false);

        GuessUnavailableIndicator = GameUtils.FindDeepChild(canvas, "GuessUnavailableIndicator").gameObject;
        GuessUnavailableIndicator.SetActive(false);

        FunAreaPanel = GameUtils.FindDeepChild(canvas, "FunAreaPanel").gameObject;
        FunAreaPanel.SetActive(false);
        GuessUnavailablePanel = GameUtils.FindDeepChild(canvas, "GuessUnavailablePanel").gameObject;
        GuessUnavailablePanel.SetActive(false);
        GuessAwardedPanel = GameUtils.FindDeepChild(canvas, "GuessAwardedPanel").gameObject;
        GuessAwardedPanel.SetActive(false);
        ElementUnavailablePanel = GameUtils.FindDeepChild(canvas, "ElementUnavailablePanel").gameObject;
        ElementUnavailablePanel.SetActive(false);

        UnavailableElements = new List<UnavailableElementData>();
        // Only buttons with Unavailable in their name are time-locked elements. Each is hidden
        // until UpdateNewProtoData shows it, and its lock days are read from its name.
        foreach (Transform child in GameUtils.FindDeepChild(GameUtils.FindDeepChild(CreatePanel, "ProtosScrollRect"), "Protos").transform) {
            if (!child.name.Contains("Unavailable")) {
                continue;
            }
            child.gameObject.SetActive(false);
            UnavailableElements.Add(CreateUnavailableElementData(child.gameObject, "proto"));
        }
        // Same scan for the children buttons, tagged child instead of proto.
        foreach (Transform child in GameUtils.FindDeepChild(GameUtils.FindDeepChild(CreatePanel, "ChildrenScrollRect "), "Children").transform) {
            if (!child.name.Contains("Unavailable")) {
                continue;
            }
            child.gameObject.SetActive(false);
            UnavailableElements.Add(CreateUnavailableElementData(child.gameObject, "child"));
        }
        GameUtils.FindDeepChild(canvas, "GuessCancelPanel").gameObject.SetActive(false);

        NotificationPanel = GameUtils.FindDeepChild(canvas, "NotificationPanel").gameObject;
        NotificationPanel.SetActive(false);

        CreateLabelPanel = GameUtils.FindDeepChild(CreatePanel, "CreateLabelPanel");

        GreenScreenOnboardPanel = GameUtils.FindDeepChild(canvas, "GreenScreenOnboardPanel").gameObject;
        GreenScreenOnboardPanel.SetActive(false);
        ShareOnboardPanel = GameUtils.FindDeepChild(canvas, "ShareOnboardPanel").gameObject;
        ShareOnboardPanel.SetActive(false);

        CreateStirExamplePanel = GameUtils.FindDeepChild(canvas, "CreateStirExamplePanel").gameObject;

        RecButtonAnim = GameUtils.FindDeepChild(canvas, "RecButton").GetComponent<Animator>();
        StirSlider = GameUtils.FindDeepChild(canvas, "StirSlider").GetComponent<Slider>();

        /*** Bowl ***/
        Bowl = GameObject.Find("Bowl");
        Bowl.SetActive(false);
        // Rescaled in Start to match the screen aspect.
        BowlBlockers = GameUtils.FindDeepChild(canvas, "BowlBlockers");

        SlimeLockedPanel = GameUtils.FindDeepChild(canvas, "SlimeLockedPanel").gameObject;
        SlimeLockedPanel.SetActive(false);
        SlimeAvailablePanel = GameUtils.FindDeepChild(canvas, "SlimeAvailablePanel").gameObject;
        SlimeAvailablePanel.SetActive(false);
        SlimeAwardedPanel = GameUtils.FindDeepChild(canvas, "SlimeAwardedPanel").gameObject;
        SlimeAwardedPanel.SetActive(false);
        SlimeDeletePanel = GameUtils.FindDeepChild(canvas, "SlimeDeletePanel").gameObject;
        SlimeDeletePanel.SetActive(false);
        TrainSelectSlimePanel = GameUtils.FindDeepChild(canvas, "TrainSelectSlimePanel").gameObject;
        TrainSelectSlimePanel.SetActive(false);

        SlimeAvailBadge = GameUtils.FindDeepChild(canvas, "SlimeAvailBadge").gameObject;
        SlimeAvailBadge.SetActive(false);
        GuessAvailBadge = GameUtils.FindDeepChild(canvas, "GuessAvailBadge").gameObject;
        GuessAvailBadge.SetActive(false);
        GuessAvailableCounter = GameUtils.FindDeepChild(canvas, "GuessAvailableCounter").GetComponent<Text>();
        GuessTimerText = GameUtils.FindDeepChild(canvas, "GuessTimer").GetComponent<Text>();
        ProtoNewTimerText = GameUtils.FindDeepChild(canvas, "ProtoNewTimer").GetComponent<Text>();

        RatePanel = GameUtils.FindDeepChild(canvas, "RatePanel").gameObject;
        RatePanel.SetActive(false);

        ShareImage = GameUtils.FindDeepChild(canvas, "ShareImage").gameObject;

        SlimeSelectPanel = GameUtils.FindDeepChild(canvas, "SlimeSelectPanel").gameObject;
        SlimeSelectPanel.SetActive(false);

        WaitPanel = GameUtils.FindDeepChild(canvas, "WaitPanel").gameObject;
        WaitPanel.SetActive(false);

        BusyPanel = GameUtils.FindDeepChild(canvas, "BusyPanel").gameObject;
        BusyPanel.SetActive(false);

        OnboardPanel = GameUtils.FindDeepChild(canvas, "OnboardPanel").gameObject;
        // The onboarding panel starts visible; the first real finger move of more than 0.05 units
        // in Update hides it.
        OnboardPanel.SetActive(true);

        DemoFinger = GameUtils.FindDeepChild(canvas, "DemoFinger").gameObject;

        SavePanel = GameUtils.FindDeepChild(canvas, "SavePanel").gameObject;
        SavePanel.SetActive(false);

        CreditText = GameUtils.FindDeepChild(canvas, "CreditText").GetComponent<Text>();

        PlayPanel = GameUtils.FindDeepChild(canvas, "RecPanel").gameObject;
        InfoPanel = GameUtils.FindDeepChild(canvas, "InfoPanel").gameObject;
        InfoPanel.SetActive(isCurrencyActive);
        InfoPanelAnim = InfoPanel.GetComponent<Animator>();

        //*** Lights ***
        PointLight = GameObject.Find("PointLight").GetComponent<Light>();
        DirectionalLight = GameObject.Find("DirectionalLight").GetComponent<Light>();
        childLight = GameObject.Find("ChildrenDirectionalLight").GetComponent<Light>();
        PointLight.gameObject.SetActive(false);
        DirectionalLight.gameObject.SetActive(true);
        // slimelight is the light that the BackQuote key swaps and that LightRotate turns; it
        // starts as the directional light.
        slimelight = DirectionalLight;

        if (!FB.IsInitialized) {
            // Initialize the Facebook SDK
            FB.Init(InitCallback, OnHideUnity);
        } else {
            // Already initialized, signal an app activation App Event
            FB.ActivateApp();
        }

        // The paths are built from a dummy name only to learn each folder. A missing folder is
        // created so later slime and icon writes have somewhere to go.
        string dirname = Path.GetDirectoryName(SlimeStorage.GetPersistentFname("dummy"));
        if (!Directory.Exists(dirname)) {
            Directory.CreateDirectory(dirname);
        }

        string iconDirname = Path.GetDirectoryName(SlimeStorage.GetPersistentIconFname("dummy"));
        if (!Directory.Exists(iconDirname)) {
            Directory.CreateDirectory(iconDirname);
        }
    }

    /// <summary>
    /// Runs after Awake has cached the panels. It loads the saved slime, applies stored-version
    /// migrations and starts the play timer.
    /// </summary>
    void Start() {
        FirebaseHelper firebase = new FirebaseHelper();
        firebase.CheckForDependencies();

        // Update and LateUpdate depend on these collections, and Init clears captureFrames, so
        // they must exist before the first slime loads.
        fingerDataDict = new Dictionary<int, FingerData>();
        captureFrames = new Queue<SlimeCaptureFrame>();

        // Frame rate is capped at 30 with vsync off, and GameUtils.referenceFPS is given the same
        // value.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 30;
        GameUtils.referenceFPS = 30f;

        // The GuessingGame component must be on this same object.
        guessingGame = GetComponent<GuessingGame>();

        // Highlight shining foil for pointed slime
        lowPassFilterFactor = accelerometerUpdateInterval / lowPassKernelWidthInSeconds;
        shakeDetectionThreshold *= shakeDetectionThreshold;
        // Seeding the filter with the current reading avoids reading the first frame as a shake.
        lowPassValue = Input.acceleration;

        var audioSources = GetComponents<AudioSource>();
        audioSlimeMove = audioSources[0];
        slimeMoveClipName = audioSlimeMove.clip.name;

        audioSlimeStart = audioSources[1];
        audioSlimeStop = audioSources[2];
        audioBubble = audioSources[3];
        audioBubblePop = audioSources[4];

        audioDrip = audioSources[5];
        audioPour = audioSources[6];

        // The list must exist before ChangeSlime and AddCredits, which read slimeListElems.
        CreateSlimeList();

        // Backdating the last ad by one minute lets the first ad come 30 seconds after launch on
        // devices, with their 1.5-minute gap. In the editor the extra five minutes exceed the
        // 6-second gap, so an ad is allowed at once.
        lastAdTime = DateTime.UtcNow.AddMinutes(-1d);
        if (Application.isEditor) {
            lastAdTime = lastAdTime.AddMinutes(-5d);
        }
        lastFpsCounterDisplay = Time.time;

        // A saved slime whose file throws SerializationException falls back to the default slime.
        try {
            ChangeSlime(PlayerPrefs.GetString("slimeName", DEFAULT_SLIME_NAME));
        } catch (SerializationException) {
            Debug.LogWarning("Unable to load file. Loading default...");
            ChangeSlime(DEFAULT_SLIME_NAME);
        }

        appState = AppState.Play;
        StartCoroutine(InitApp());
        // Credits are loaded after ChangeSlime; AddCredits later works from this loaded balance.
        credits = PlayerPrefs.GetInt("credits", 0);
        lastPopCredits = credits;

        // A stored slimeName without appVersion marks an install from before the version key
        // existed. It is treated as version 1.4 and given a fixed past first-run time, so its
        // unlock clock starts in the past.
        if (!PlayerPrefs.HasKey("appVersion") && PlayerPrefs.HasKey("slimeName")) {
            //appVersion was introduced in 1.4
            PlayerPrefs.SetFloat("appVersion", 1.4f);
            PlayerPrefs.SetString("FirstRunTime", GameUtils.DateToStr(new DateTime(2018, 5, 1)));
        }
        // Fresh installs read CURRENT_VERSION and skip the migrations. Stored versions below 2 get
        // 1,000,000 credits; below 3, the old single proto flag is copied into the lock-day-1 key.
        float appVersion = PlayerPrefs.GetFloat("appVersion", CURRENT_VERSION);
        if (appVersion < 2f) {
            AddCredits(1000000);
        }
        if (appVersion < 3) {
            PlayerPrefs.SetInt(GetNewIsUsedKey("proto", 1), PlayerPrefs.GetInt("NewProtoIsUsed", 0));
        }
        PlayerPrefs.SetFloat("appVersion", CURRENT_VERSION);
        PlayerPrefs.Save();

        // Scales the bowl blockers by 0.563 over the screen aspect. A 1080x1920 screen (aspect
        // 0.5625) gives about 1.0; a taller 1080x2340 screen gives about 1.22.
        float panelScale = 0.563f / ((float)Screen.width / Screen.height);
        BowlBlockers.localScale = new Vector3(panelScale, panelScale, 1);

        appTimer.Start(TimerSection.playTime);
    }
    /// <summary>
    /// Waits up to 2 seconds for the Facebook and Firebase SDKs before sending launch events. The
    /// events go out once both are ready, or anyway after the timeout.
    /// </summary>
    private IEnumerator InitApp() {
        float start = Time.time;

        while (Time.time - start < 2 && (!FB.IsInitialized || !FirebaseHelper.isInitialized)) {
            yield return null;
        }

        var analyticsData = new Dictionary<string, object>();
        analyticsData.Add("shareCount", PlayerPrefs.GetInt("ShareCount", 0));
        analyticsData.Add("shareExCount", PlayerPrefs.GetInt("ShareExCount", 0));
        analyticsData.Add("version", Application.version);

        AnalyticsEvent("AppInit", analyticsData);
        // One extra event per active product test, named AppInitTest followed by the test and its
        // result.
        foreach (var testType in productTester.ActiveTests) {
            string eventName = "AppInitTest" + testType + productTester.Test(testType);
            AnalyticsEvent(eventName, new Dictionary<string, object>());
        }
        var deviceData = new Dictionary<string, object>() {
                // info that doesnt need action
                { "activeTier", Graphics.activeTier.ToString() },
                { "shaderLevel", SystemInfo.graphicsShaderLevel },
                { "graphicsDevType", SystemInfo.graphicsDeviceType.ToString() },
                { "graphicsDevName", SystemInfo.graphicsDeviceName },
                { "devName", SystemInfo.deviceName },
                { "devModel", SystemInfo.deviceModel },
            };
        Debug.Log("DeviceInfo - " + AnalyticsDictToStr(deviceData));

        // FirstRunTime is written only on the very first launch; firstRunTime is read back from it
        // on every launch.
        if (!PlayerPrefs.HasKey("FirstRunTime")) {
            isFirstRun = true;
            PlayerPrefs.SetString("FirstRunTime", GameUtils.DateToStr(DateTime.UtcNow));
            AnalyticsEvent("FirstInit", deviceData);
        }
        firstRunTime = GameUtils.StrToDate(PlayerPrefs.GetString("FirstRunTime"));
        AddCredits(0); // need it to simlpy run the checks
    }

    /// <summary>
    /// FB.Init callback: activation is sent only when the SDK reports itself initialized, otherwise
    /// the failure is logged.
    /// </summary>
    private void InitCallback() {
        if (FB.IsInitialized) {
            FB.ActivateApp();
        } else {
            Debug.Log("Failed to Initialize the Facebook SDK");
        }
    }

    /// <summary>
    /// On pause it stamps the session end, schedules unlock notifications and logs timers. On
    /// resume it resets timers; after more than 4 hours away, or when never set, it resets the ad
    /// counters to 1 and 3, so the second create or the third slime change can show the next ad.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus) {
        if (pauseStatus) {
            GameUtils.SetPrefsDate("lastSessionTime", DateTime.UtcNow);
            var analyticsData = appTimer.GetAnalyticsData();

            int count = ScheduleNotifications();
            analyticsData["notifications"] = count;
            AnalyticsEvent("Pause", analyticsData);
        } else {
            appTimer.ResetAll();
            double hoursAway = DateTime.UtcNow.Subtract(GameUtils.GetPrefsDate("lastSessionTime", DateTime.UtcNow)).TotalHours;
            if (!PlayerPrefs.HasKey("AdCreateCounter") || hoursAway > 4) {
                PlayerPrefs.SetInt("AdCreateCounter", 1);
                PlayerPrefs.SetInt("AdChangeCounter", 3);
            }
            CancelNotifications();
        }
    }

    /// <summary>
    /// Schedules one local notification per distinct lock-day count, after cancelling the previous
    /// set. It stores the ids so CancelNotifications can remove them, and returns how many were
    /// scheduled.
    /// </summary>
    private int ScheduleNotifications() {
        CancelNotifications();
        const string CHANNEL_TITLE = "Super Slime Simulator";
        const string SMALL_ICON_NAME = "app_icon";
        var idSet = new Dictionary<int, bool>();
        if (UnavailableElements != null) {
            var now = DateTime.UtcNow;
            foreach (var elem in UnavailableElements) {
                // Ids are lockDays + 1000 (2 days gives 1002), so elements sharing a lock-day
                // count share one notification.
                int id = elem.lockDays + 1000;
                if (idSet.ContainsKey(id)) {
                    continue;
                }
                var targetTime = firstRunTime.AddDays(elem.lockDays);
                double targetTimeHours = (targetTime - now).TotalHours;
                // Unlocks less than 4 hours away, including ones already past, get no
                // notification.
                if (targetTimeHours < 4) {
                    continue;
                }

                // The remaining time is computed in UTC, but the show time is built from local now
                // plus the same number of hours.
                var showTime = DateTime.Now.AddHours(targetTimeHours);
                idSet[id] = true;

                string chanMsg = "🎁 New DIY slime and decoration unlocked!";
                Debug.Log("Scheduling local notification: " + showTime + "(delta hours: " + (showTime - DateTime.Now).TotalHours + ") - " + chanMsg);

                AGLocalNotifications.ShowNotification(
                    id,
                    showTime,
                    CHANNEL_TITLE,
                    chanMsg,
                    Color.black,
                    true,
                    true,
                    true,
                    SMALL_ICON_NAME
                );
                var eventData = new Dictionary<string, object>();
                eventData.Add("lockdays", elem.lockDays);
                AnalyticsEvent("LocalNotif", eventData);
            }
        }

        // Stored as comma-separated ids such as 1001,1002; an empty set stores an empty string.
        string sids = string.Join(",", idSet.Keys.Select(x => x.ToString()).ToArray());
        PlayerPrefs.SetString("notifyIds", sids);

        return idSet.Count();
    }

    /// <summary>
    /// Cancels every id stored by the last ScheduleNotifications and clears the list; an empty
    /// stored string cancels nothing.
    /// </summary>
    private void CancelNotifications() {
        string sids = PlayerPrefs.GetString("notifyIds", string.Empty);
        if (sids != string.Empty) {
            var ids = sids.Split(',');
            foreach (string sid in ids) {
                AGLocalNotifications.CancelNotification(Int32.Parse(sid));
            }
        }
        PlayerPrefs.SetString("notifyIds", string.Empty);
    }

    /// <summary>
    /// Facebook SDK visibility callback: game time stops while the SDK hides the game and resumes
    /// when the game is shown again.
    /// </summary>
    void OnHideUnity(bool isGameShown) {
        if (!isGameShown) {
            // Pause the game - we will need to hide
            Time.timeScale = 0;
        } else {
            // Resume the game - we're getting focus again
            Time.timeScale = 1;
        }
    }

    /// <summary>
    /// Builds the grid mesh, its triangles, per-vertex constraints and buffers, and applies
    /// optional starting pushes. It also prepares the recolorable texture and recreates all
    /// children. Update needs this to have run, because it reads vecData, newPos and mesh.
    /// </summary>
    public void Init() {
        if (!Application.isPlaying) return; // can't initialize in editor mode

        mesh = new Mesh();
        GetComponent<MeshFilter>().mesh = mesh;
        newPos1 = new Vector3[xmax * ymax];
        newPos2 = new Vector3[xmax * ymax];
        origPos = new Vector3[xmax * ymax];
        vecData = new VectorData[xmax * ymax];
        colors = new Color[xmax * ymax];

        // constructing arrays used to create the mesh
        uvs = new Vector2[xmax * ymax];
        Vector2[] uv = new Vector2[xmax * ymax];
        // With 41 vertices per side, the middle index is 41 / 2 = 20.
        xmid = xmax / 2;
        ymid = ymax / 2;
        // Two triangles of 3 indices per grid cell: 40 × 40 × 6 = 9600 entries for the default
        // grid.
        tris = new int[(xmax - 1) * (ymax - 1) * 2 * 3];
        for (int i = 0; i < ymax; i++) {
            for (int j = 0; j < xmax; j++) {
                int ii = i * xmax + j;
                // Dome depth from a sphere of radius xmax × 0.6 = 24.6 cells around the middle,
                // scaled by xSize × 0.01 / xmax. The centre gets -24.6 / 41 × 10 × 0.01 = -0.06;
                // cells farther than 24.6 from the middle, such as the corners, get 0.
                float domeZ = -Mathf.Sqrt(Mathf.Max(0, Mathf.Pow(xmax * 0.6f, 2) - Mathf.Pow(j - xmid, 2) - Mathf.Pow(i - ymid, 2))) / xmax * xSize * 0.01f;
                // x and y map indices 0..xmax-1 onto -xSize/2..xSize/2, so index 0 sits at -5 and
                // index 40 at 5.
                origPos[ii] = new Vector3(Mathf.Lerp(0, xSize, j / (float)(xmax - 1)) - xSize / 2,
                                        Mathf.Lerp(0, ySize, i / (float)(ymax - 1)) - ySize / 2,
                                        domeZ);
                uv[ii] = new Vector2(Mathf.Lerp(0f, 1f, j / (float)(xmax - 1)),
                                    Mathf.Lerp(0f, 1f, i / (float)(ymax - 1)));
                colors[ii] = Color.blue;
            }
        }
        int tt = 0;
        for (int i = 0; i < ymax - 1; i++) {
            for (int j = 0; j < xmax - 1; j++) {
                int ii = i * xmax + j;
                // Each cell splits into triangles (ii, ii+xmax, ii+xmax+1) and (ii+xmax+1, ii+1,
                // ii). CalculateFingerTouch's six neighbours and its flip checks follow this
                // split.
                tris[tt++] = ii;
                tris[tt++] = ii + xmax;
                tris[tt++] = ii + 1 + xmax;
                tris[tt++] = ii + 1 + xmax;
                tris[tt++] = ii + 1;
                tris[tt++] = ii;
            }
        }

        for (int i = 0; i < ymax; i++) {
            for (int j = 0; j < xmax; j++) {
                int id = i * xmax + j;
                // Border status is handed to VectorData; the touch loop in Update visits only
                // interior vertices.
                bool isBorder = (j == 0) || (i == 0) || (j == xmax - 1) || (i == ymax - 1);
                var v = new VectorData(isBorder);
                vecData[id] = v;
                // Each vertex owns constraints at strength 1 to its right, upper and upper-right
                // neighbours, and at 0.7 to those two cells away. AddConstraint drops any that
                // fall off the grid, and storing each pair once lets ApplyMaterialStretch move
                // both ends.
                AddConstraint(j, i, j + 1, i, 1.0f);
                AddConstraint(j, i, j, i + 1, 1.0f);
                AddConstraint(j, i, j + 1, i + 1, 1.0f);
                AddConstraint(j, i, j + 2, i, 0.7f);
                AddConstraint(j, i, j, i + 2, 0.7f);
                AddConstraint(j, i, j + 2, i + 2, 0.7f);
            }
        }
        // slightly change the original pos to prevent flat surface artifacts
        for (int i = 0; i < ymax; i++) {
            for (int j = 0; j < xmax; j++) {
                int id = i * xmax + j;
                // The ripple sin((j+i)/10) × 0.2 adds up to ±0.2 in z, and both buffers start at
                // this rippled rest shape.
                origPos[id].z += Mathf.Sin((float)(j + i) / 10) * 0.2f;
                newPos1[id] = newPos2[id] = origPos[id];
            }
        }

        // updating the mesh with relevant data
        mesh.vertices = origPos;
        mesh.uv = uv;
        mesh.colors = colors;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        mesh.MarkDynamic();

        // newPos starts on the first buffer; prevPos gets its first value at the first swap in
        // Update.
        newPos = newPos1;

        // Clearing the flag first means this pass does anything only when refractionLevel is
        // non-zero.
        isRefractionChanged = false;
        CalculateRefractions();

        if (applyInitialForces) {
            // 60 random pushes in z of up to ±0.2, each spread over a 3x3 block with weight 1 / (1
            // + distance). That is 1 at the centre, 0.5 beside it and about 0.41 on the diagonals;
            // centres stay 3 cells from the edges.
            for (int i = 0; i < 60; i++) {
                var v = new Vector3(0, 0, UnityEngine.Random.Range(-0.2f, 0.2f));
                int x = UnityEngine.Random.Range(3, xmax - 3);
                int y = UnityEngine.Random.Range(3, ymax - 3);
                for (int i2 = -1; i2 <= 1; i2++) {
                    for (int j2 = -1; j2 <= 1; j2++) {
                        vecData[vi(x + j2, y + i2)].velocity += v / (1f + Mathf.Sqrt(j2 * j2 + i2 * i2));
                    }
                }
            }
        }
        transform.localRotation = Quaternion.identity;

        // Grid spacing handed to ChildSlime: 10 / 40 = 0.25 on both axes by default.
        ChildSlime.defXDist = origPos[1].x - origPos[0].x;
        ChildSlime.defYDist = origPos[xmax].y - origPos[0].y;

        var reusableRenderer = GetComponent<MeshRenderer>();
        // Two readable copies are made. The first supplies the original pixels and their HSV
        // values; the second becomes the material texture whose pixels every recolor rewrites.
        if (reusableRenderer.material.mainTexture != null) {
            reusablePixels = GameUtils.TextureToReadable(reusableRenderer.material.mainTexture).GetPixels();
            defaultHSVs = GetPixelHSVs(reusablePixels);
            var reusableTexture = GameUtils.TextureToReadable(reusableRenderer.material.mainTexture);
            reusableRenderer.material.mainTexture = reusableTexture;
            defaultTextureHue = currentTextureHue = GetAverageHue(reusableTexture.GetPixels());
            if (overrideTextureHue) {
                ChangeTextureHueSaturation(textureOverrideColor);
            }
        }

        // Children are rebuilt synchronously and capture state is cleared, so recordings start
        // over for the newly loaded slime.
        CreateAllChildObjects();
        captureFrames.Clear();
        framesCaptured = 0;
        OnResetRecording();
    }

    /// <summary>
    /// Turns the record button off and replays its Init animation when the button is visible, then
    /// frees unused assets.
    /// </summary>
    public void OnResetRecording() {
        if (RecButtonAnim.gameObject.activeInHierarchy) {
            RecButtonAnim.SetBool("Enabled", false);
            RecButtonAnim.SetTrigger("Init");
        }
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Runs CreateChildObjects with frameCount 0 to completion in one call. It is also reachable
    /// from the inspector context menu on childObject.
    /// </summary>
    public void CreateAllChildObjects() {
        IEnumerator iter = CreateChildObjects(0);
        while (iter.MoveNext());
    }
    /// <summary>
    /// Quality-dependent child count, used both for creation and for the create-flow progress bar.
    /// </summary>
    int ChildObjectCount {
        get {
            return (renderQuality == RenderQuality.High) ? childCount : childCount / 3;
        }
    }

    /// <summary>
    /// Replaces all children with ChildObjectCount new ones, spread over frameCount frames or all
    /// at once when frameCount is 0 or less. ChangeSlime cancels a run by replacing instanceGuid.
    /// </summary>
    public IEnumerator CreateChildObjects(int frameCount) {
        var runningGuid = instanceGuid;

        if (isChildCreationRunning) {
            Debug.LogWarning("Can't run multiple child creations");
            yield break;
        }
        isChildCreationRunning = true;

        // Old children are destroyed before the settings are checked, so a slime without a
        // childObject ends with no children.
        if (children != null) {
            foreach (var child in children) {
                child.Destroy();
            }
            children.Clear();
        }

        if (childObject == null) {
            isChildCreationRunning = false;
            yield break;
        }
        if (childMaterials == null || childMaterials.Length == 0) {
            Debug.LogWarning("Missing child material");
            isChildCreationRunning = false;
            yield break;
        }
        for (int i = 0; i < childMaterials.Length; ++i) {
            if (childMaterials[i] == null) {
                Debug.LogWarning("null material is not allowed in child object");
                isChildCreationRunning = false;
                yield break;
            }
            childMaterials[i].name = GameUtils.CleanObjName(childMaterials[i].name);
            // The clone's render queue drops by its index, so three materials end with queues q,
            // q-1 and q-2 of their sources.
            var newMat = Instantiate(childMaterials[i]);
            newMat.renderQueue = childMaterials[i].renderQueue - i;
            childMaterials[i] = newMat;
        }

        int childObjCount = ChildObjectCount;

        // Children per frame: 1000 children over 300 frames is about 3.33, and the loop yields
        // each time i passes the next multiple. The 0.01 floor keeps the step positive.
        float childrenPerFrame = (frameCount <= 0) ? childObjCount : Math.Max(0.01f, (float)childObjCount / frameCount);
        float nextIteration = childrenPerFrame;
        children = new List<ChildSlime>(childObjCount);

        Mesh defMesh = null;

        for (int i = 0; i < childObjCount; i++) {
            var obj = Instantiate(childObject, SlimeChildren.transform);
            // All children share the first instance's mesh.
            if (defMesh == null) {
                defMesh = obj.GetComponent<MeshFilter>().mesh;
            }
            obj.GetComponent<MeshFilter>().mesh = defMesh;
            int matId = UnityEngine.Random.Range(0, childMaterials.Length);
            obj.GetComponent<Renderer>().sharedMaterial = childMaterials[matId];
            while (true) {
                // Picks an interior vertex (x from 1 to xmax-3, y from 1 to ymax-2) and retries
                // until its rest position is on screen.
                int v = UnityEngine.Random.Range(1, xmax - 2) + xmax * UnityEngine.Random.Range(1, ymax - 1);
                Vector3 objPos = transform.TransformPoint(origPos[v]);
                if (GameUtils.IsWorldVectorInScreen(objPos)) {
                    var childSlime = new ChildSlime(obj, v, xmax, childScale, allowChild3dRotation, allowChildStretch); // gets and keeps its own reference to the script
                    childSlime.Update(newPos);
                    children.Add(childSlime);
                    break;
                }
            }
            // Yields once for each childrenPerFrame step that i has passed, so the run spreads
            // over the requested frame count.
            while (i >= nextIteration) {
                yield return null;
                nextIteration += childrenPerFrame;
            }
            if (runningGuid != instanceGuid) {
                // cancel creation
                break;
            }
        }
        isChildCreationRunning = false;
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Moves each child to follow the current newPos; Update calls it after physics.
    /// </summary>
    private void UpdateChildSlimes() {
        if (children != null) {
            foreach (var child in children) {
                child.Update(newPos);
            }
        }
    }

    /// <summary>
    /// Rebuilds the selection grid, two buttons per row: a My Slimes header with the create button,
    /// one button per saved user slime, then the entries of SlimeList.txt.
    /// </summary>
    void CreateSlimeList() {
        slimeListElems = new List<SlimeUIElement>();
        categories = new Dictionary<string, GameObject>();

        foreach (Transform child in SlimeGrid) {
            Destroy(child.gameObject);
        }
        var itemList = new List<string>(60);
        var hiddenList = new List<string>(60);
        // Lines starting with ! are headers written as name;icon, lines starting with # are
        // skipped, and other lines are name;cost.
        itemList.Add("!My Slimes" + ";" + "categoryUserIcon");

        // User slimes are the .slm files in the persistent folder, listed under My Slimes by file
        // name.
        string[] userSlimeList = Directory.GetFiles(SlimeStorage.GetPersistentFilePath(), "*.slm");
        foreach (var sfn in userSlimeList) {
            itemList.Add(Path.GetFileNameWithoutExtension(sfn));
        }
        var splitChar = new string[] { "\r\n", "\n" };

        var srcList = GameUtils.ReadFromFile(Path.Combine(Application.streamingAssetsPath, "SlimeList.txt"));

        foreach (string line in srcList.text.Split(splitChar, StringSplitOptions.RemoveEmptyEntries)) {
            // Entries starting with __ are hidden and appear only in the editor, under a
            // development header. The & appended to them makes the button show the line as a
            // bracketed label.
            if (!line.StartsWith("__")) {
                itemList.Add(line);
            } else {
                hiddenList.Add(line + "&");
            }
        }
        if (Application.isEditor && hiddenList.Count > 0) {
            itemList.Add("!Hidden - Development" + ";" + "categoryUserIcon");
            itemList.AddRange(hiddenList);
        }
        int rowIndex = 0;
        GameObject row = null;
        foreach (var line in itemList) {
            string lline = line;
            // Comment lines are skipped before header detection.
            if (lline.Trim().StartsWith("#")) {
                continue;
            }
            if (lline.Trim().StartsWith("!")) { // category name
                var header = Instantiate(SelectionHeader, SlimeGrid);
                header.SetActive(true);
                string[] parts = lline.Trim().Replace("!", string.Empty).Split(';');
                string origName = parts[0].Trim();

                // The translated text is shown, but categories stores the original lower-cased
                // name, which is what OnChangeCategory looks up.
                if (categoryTranslations.ContainsKey(origName)) {
                    header.transform.GetComponentInChildren<Text>().text = categoryTranslations[origName];
                } else {
                    header.transform.GetComponentInChildren<Text>().text = origName;
                }

                if (parts.Length > 1) {
                    var icon = Resources.Load<Texture2D>("UI/" + parts[1].Trim());
                    GameUtils.FindDeepChild(header, "Icon").GetComponent<RawImage>().texture = icon;
                }
                rowIndex = 0;
                categories[origName.ToLower()] = header;

                // The create button takes the first cell of the My Slimes row, so rowIndex becomes
                // 1 and the first user slime fills the second cell.
                if (origName == "My Slimes") {
                    row = Instantiate(SelectionRow, SlimeGrid);
                    row.SetActive(true);
                    var newSlime = Instantiate(CreateButton, row.transform);
                    newSlime.SetActive(true);
                    rowIndex = (rowIndex + 1) % 2;
                }
                continue;
            }

            string slimeLabel = string.Empty;
            // Every & is removed, and the cleaned line appears in brackets as the label.
            if (lline.EndsWith("&")) {
                lline = lline.Replace("&", string.Empty);
                slimeLabel = "[ " + lline + " ]";
            }

            // slimes go from the end of the list
            if (rowIndex == 0) {
                row = Instantiate(SelectionRow, SlimeGrid);
                row.SetActive(true);
            }
            // rowIndex alternates 0 and 1, so a new row starts for every other slime, and each
            // header restarts the count at 0.
            rowIndex = (rowIndex + 1) % 2;
            var parts2 = lline.Split(';');

            var slimeName = Path.GetFileNameWithoutExtension(parts2[0].Trim());
            // Cost is parsed only when currency is on and a second field is present: slime;500
            // costs 500, and a bare name costs 0.
            var slimeCost = (isCurrencyActive && parts2.Length >= 2) ? int.Parse(parts2[1].Trim()) : 0;

            bool isDeletionAllowed = true;
            string iconFname = SlimeStorage.GetPersistentIconFname(slimeName);

            // The saved icon is used only when both the icon and the slime file exist. Otherwise
            // the bundled asset icon is loaded and deletion is disallowed.
            if (!File.Exists(iconFname) || !File.Exists(SlimeStorage.GetPersistentFname(slimeName))) {
                iconFname = SlimeStorage.GetAssetIconFname(slimeName);
                isDeletionAllowed = false;
            }
            var slimeIcon = GameUtils.ReadFromFile(iconFname);
            if (!string.IsNullOrEmpty(slimeIcon.error)) {
                Debug.LogWarning("Error loading icon file - " + iconFname + ": " + slimeIcon.error);
            }

            // LoadImage replaces the 2x2 starting size with the decoded image's size.
            var tex = new Texture2D(2, 2);
            tex.LoadImage(slimeIcon.bytes);

            GameObject newElem = Instantiate(ListButton, row.transform);
            newElem.SetActive(true);
            var elem = new SlimeUIElement(slimeName, newElem, tex, slimeCost, slimeLabel);
            slimeListElems.Add(elem);
            // Each element gets four click handlers bound to itself; selecting goes through the ad
            // check in OnBeforeChangeSlime.
            elem.AddSelectAction(() => { OnBeforeChangeSlime(elem); });
            elem.AddLockedAction(() => { OnLockedSlimeClick(elem); });
            elem.AddAvailableAction(() => { OnAvailableSlimeClick(elem); });
            elem.AddDeleteAction(() => { OnDeleteSlimeClick(elem); });

            elem.SetDeletionAllowed(isDeletionAllowed);
            elem.SetDisplay(credits);
            if (elem.name == "sticky-blue") {
                trainSlime = elem;
            }
        }

        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Averages the red, green and blue channels and returns the hue of that mean colour, in 0..1.
    /// Half pure red and half pure blue average to (0.5, 0, 0.5), hue about 0.83.
    /// </summary>
    float GetAverageHue(Color[] pixels) {
        float totalr = 0, totalg = 0, totalb = 0;
        float hue, saturation, value;
        for (int i = 0; i < pixels.Length; i++) {
            totalr += pixels[i].r;
            totalg += pixels[i].g;
            totalb += pixels[i].b;
        }
        var avgColor = new Color(totalr / pixels.Length, totalg / pixels.Length, totalb / pixels.Length);
        Color.RGBToHSV(avgColor, out hue, out saturation, out value);
        return hue;
    }
    /// <summary>
    /// Converts each pixel to an {h, s, v} array in 0..1, in input order.
    /// </summary>
    float[][] GetPixelHSVs(Color[] pixels) {
        var hsvs = new float[pixels.Length][];
        for (int i = 0; i < pixels.Length; i++) {
            var hsv = new float[3];
            Color.RGBToHSV(pixels[i], out hsv[0], out hsv[1], out hsv[2]);
            hsvs[i] = hsv;
        }
        return hsvs;
    }
    /// <summary>
    /// Rebuilds pixels from defaultHSVs, not from their current values. Hue is rotated by the
    /// requested hue minus defaultTextureHue, and saturation and value are offset and clamped; hue
    /// -1, or an offset of 0, leaves that channel unchanged.
    /// </summary>
    public void ChangeArrayHueSaturation(Color[] pixels, float hue, float saturation, float value) {
        if (pixels.Length != defaultHSVs.Length) {
            throw new ArgumentException("pixels array size differs from defaultHSVs (" + pixels.Length + " != " + defaultHSVs.Length + ")");
        }
        // Wraps the rotation into 0..1. Default 0.6 and target 0.1 give -0.5, raised to 0.5, so a
        // pixel of hue 0.7 becomes (0.7 + 0.5) % 1 = 0.2.
        var actualHueChange = hue - defaultTextureHue;
        if (actualHueChange > 1) {
            actualHueChange--;
        } else if (actualHueChange < 0) {
            actualHueChange++;
        }
        for (int i = 0; i < pixels.Length; i++) {
            float h = defaultHSVs[i][0];
            float s = defaultHSVs[i][1];
            float v = defaultHSVs[i][2];

            if (hue != -1) {
                h = (h + actualHueChange) % 1f;
            }
            if (saturation != 0) {
                s = Mathf.Clamp01(s + saturation);
            }
            if (value != 0) {
                v = Mathf.Clamp01(v + value);
            }

            pixels[i] = Color.HSVToRGB(h, s, v);
        }
    }
    /// <summary>
    /// Encodes saturation and value offsets in -1..1 into a colour's 0..1 channels, the inverse of
    /// the decoding in ChangeTextureHueSaturation. Offsets (-0.4, 0) become S 0.3 and V 0.5.
    /// </summary>
    public Color ConvertSlimeTextureHSVToColor(float h, float s, float v) {
        return Color.HSVToRGB(h, (s + 1) * 0.5f, (v + 1) * 0.5f);
    }

    /// <summary>
    /// Decodes a colour into a target hue plus saturation and value offsets, where S and V of 0.5
    /// mean no change. It recolors reusablePixels from the defaults and uploads them to the
    /// material texture, which must be the readable Texture2D that Init installed.
    /// </summary>
    void ChangeTextureHueSaturation(Color color) {
        float hue, saturation, value;
        Color.RGBToHSV(color, out hue, out saturation, out value);
        saturation = saturation * 2 - 1;
        value = value * 2 - 1;
        // Stored before the texture check, so the editor sync in Update stops repeating the call
        // even when there is no texture.
        lastOverrideTextureHue = overrideTextureHue;
        lastTextureOverrideColor = textureOverrideColor;
        var reusableRenderer = GetComponent<MeshRenderer>();
        if (reusableRenderer.material.mainTexture == null) {
            return;
        }
        var reusableTexture = (Texture2D)reusableRenderer.material.mainTexture;

        ChangeArrayHueSaturation(reusablePixels, hue, saturation, value);
        reusableTexture.SetPixels(reusablePixels);
        reusableTexture.Apply();
        currentTextureHue = hue;
    }

    /// <summary>
    /// Low-pass filters the accelerometer and treats a reading far from the filtered value as a
    /// shake; LeftShift acts the same. A shake sets physics speed to 1, which in Update raises
    /// friction to 0.3 while it exceeds physicsSpeed by 10%, and it raises the move sound target.
    /// </summary>
    void HandleDeviceShake() {
        Vector3 acceleration = Input.acceleration;
        lowPassValue = Vector3.Lerp(lowPassValue, acceleration, lowPassFilterFactor);
        if ((acceleration - lowPassValue).sqrMagnitude >= shakeDetectionThreshold || Input.GetKey(KeyCode.LeftShift)) {
            currentPhysicsSpeed = 1;
            targetSlimeMoveAudioVol = 0.4f;
        }
    }
    // helper function to add constraint data
    void AddConstraint(int x1, int y1, int x2, int y2, float strength) {
        // Only the second point is range-checked, since Init passes in-grid first points. The rest
        // length is the distance between the two rest positions, about 0.25 for adjacent cells.
        if (x2 < 0 || x2 >= xmax || y2 < 0 || y2 >= ymax)
            return;
        int i1 = x1 + (y1 * xmax);
        int i2 = x2 + (y2 * xmax);
        vecData[i1].AddConstraint(i2, Vector3.Distance(origPos[i1], origPos[i2]), strength);
    }

    /// <summary>
    /// Adds count (negative to spend), saves and shows the balance, and pops the credit panel on
    /// spending or after a gain of more than 1100 since the last pop. It also shows the badge when
    /// any listed slime is affordable; AddCredits(0) just reruns the checks.
    /// </summary>
    void AddCredits(int count) {
        credits += count;
        PlayerPrefs.SetInt("credits", credits);
        CreditText.text = FormatCredit(credits);
        if (count < 0 || credits - lastPopCredits > 1100) {
            if (isCurrencyActive && InfoPanel.activeSelf) {
                InfoPanelAnim.SetTrigger("Pop");
            }
            lastPopCredits = credits;
        }

        int availableCount = 0;
        // The badge counts slimes whose IsAvailable accepts the current balance.
        foreach (var elem in slimeListElems) {
            if (elem.IsAvailable(credits)) {
                availableCount++;
            }
        }
        SlimeAvailBadge.SetActive(availableCount > 0);
    }

    /// <summary>
    /// Formats with the current culture's thousands separators, e.g. 1234567 as 1,234,567 in
    /// English.
    /// </summary>
    public static string FormatCredit(int n) {
        return string.Format("{0:n0}", n);
    }

    /// <summary>
    /// Keeps a rolling set of up to 20 low-resolution renders for RenderGif to frame into the share
    /// GIF. Captures happen at most every 0.2 seconds, while the player touches the slime and for a
    /// few frames after.
    /// </summary>
    void LateUpdate() {
        if (!isPlayMode()) {
            return;
        }

        if (Time.time - lastframeCaptureTime < 0.2f) {
            return;
        }

        // Local flag, separate from the field of the same name: here any touch not started over
        // the UI counts, moving or not.
        bool isFingerActive = false;
        foreach (var finger in LeanTouch.Fingers) {
            if (finger.StartedOverGui) {
                continue;
            }
            isFingerActive = true;
            lastRecordActiveTime = Time.time;
            break;
        }
        // After 5 seconds without touches the count restarts, so the record button needs 20 fresh
        // captures.
        if (Time.time - lastRecordActiveTime > 5) {
            framesCaptured = 0;
        }
        if (framesCaptured == 0 && !isFingerActive) {
            if (RecButtonAnim.gameObject.activeInHierarchy) {
                RecButtonAnim.SetBool("Enabled", false);
            }
            return;
        }
        framesCaptured++;
        if (isFingerActive) {
            lastRecordFingerActiveFrame = framesCaptured;
        }
        // The record button turns on once 20 captures exist and the first run is over a minute
        // old. Until then lastRecordActiveTime keeps being refreshed, so the count is not reset
        // while it builds up.
        if (framesCaptured >= MAX_RENDER_FRAMES && firstRunTime.AddMinutes(1) < DateTime.UtcNow) {
            if (RecButtonAnim.gameObject.activeInHierarchy) {
                RecButtonAnim.SetBool("Enabled", true);
            }
        } else {
            lastRecordActiveTime = Time.time;
        }

        // After the touch ends, capturing continues only to 3 frames past max(last touch frame,
        // 20). A touch last seen at capture 25 stops capturing after capture 27.
        if (framesCaptured >= Mathf.Max(lastRecordFingerActiveFrame, MAX_RENDER_FRAMES) + 3 && !isFingerActive) {
            return;
        }
        SlimeCaptureFrame capture;

        // Below 20 captures a new frame is made; after that the oldest is recycled, and
        // RenderToTexture is given its texture to reuse.
        if (captureFrames.Count < MAX_RENDER_FRAMES) {
            capture = new SlimeCaptureFrame();
            capture.fingers = new List<Vector3>();
        } else {
            capture = captureFrames.Dequeue();
        }
        // The record camera is switched on only for this render.
        RecCamera.gameObject.SetActive(true);

        // The play record panel, not the create one, is shown in live captures.
        CreateRecordPanel.SetActive(false);
        PlayRecordPanel.SetActive(true);
        capture.tx = GameUtils.RenderToTexture(RecCamera, 400, 400, slimeRenderLayers, capture.tx);

        capture.fingers.Clear();
        foreach (var finger in LeanTouch.Fingers) {
            if (finger.StartedOverGui) {
                continue;
            }
            // Touch positions are stored in world space so RenderGif can place the finger marker
            // on each frame.
            capture.fingers.Add(MainCamera.ScreenToWorldPoint(finger.ScreenPosition));
        }

        RecCamera.gameObject.SetActive(false);
        captureFrames.Enqueue(capture);
        lastframeCaptureTime = Time.time;
    }

    bool isPlayMode() {
        return !WaitPanel.activeInHierarchy && !SlimeSelectPanel.activeInHierarchy && !SharePanel.activeInHierarchy;
    }

    public bool IsEditorKey(KeyCode key) {
        return Application.isEditor && Input.GetKey(key);
    }

    public void BusyPanelShow() {
        BusyPanel.SetActive(true);
    }

    public void BusyPanelHide() {
        BusyPanel.SetActive(false);
    }

    /// <summary>
    /// Refreshes each time-locked element's countdown from firstRunTime and, while the create panel
    /// is open, its button and badges. It also runs the countdown on the unavailable panel and
    /// closes that panel once the element opens.
    /// </summary>
    void UpdateNewProtoData() {
        var now = DateTime.UtcNow;
        for (int i = 0; i < UnavailableElements.Count; i++) {
            var elem = UnavailableElements[i];
            // Seconds until firstRunTime + lockDays, floored at 0; a value of 0 means available.
            elem.secondsLeft = Mathf.Max(0, (int)((firstRunTime.AddDays(elem.lockDays) - now).TotalSeconds));
            elem.isAvailable = elem.secondsLeft <= 0;

            // Button and badge states are changed only while the create panel is open.
            if (CreatePanel.activeSelf) {
                for (int j = 0; j < NEW_PROTO_COUNT; j++) {
                    // Buttons appear once less than 24 hours remain. The New badge shows on open
                    // elements until their NewXIsUsedNN key is set.
                    elem.buttonObj.SetActive(elem.secondsLeft < 24 * 3600);
                    var unavailBadge = GameUtils.FindDeepChild(elem.buttonObj, "UnavailableBadge");
                    var newBadge = GameUtils.FindDeepChild(elem.buttonObj, "NewBadge");

                    unavailBadge.SetActive(!elem.isAvailable);
                    newBadge.SetActive(elem.isAvailable && PlayerPrefs.GetInt(GetNewIsUsedKey(elem.elementType, elem.lockDays), 0) == 0);
                }
            }
        }
        if (ElementUnavailablePanel.activeSelf) {
            var elem = CurrentUnavailableElement;
            if (elem.isAvailable) {
                ElementUnavailablePanel.SetActive(false);
            } else if (IsEditorKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.LeftShift)) {
                firstRunTime = now.AddDays(-elem.lockDays);
            } else {
                // Hours are not wrapped at 24: 93784 seconds shows 26:03:04.
                int seconds = elem.secondsLeft % 60;
                int minutes = (elem.secondsLeft / 60) % 60;
                int hours = elem.secondsLeft / (60 * 60);
                ProtoNewTimerText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, seconds);
            }
        }
    }

    /// <summary>
    /// While the fun area is open, shows either the guess-count badge or a countdown to the next
    /// guess, and hides the unavailable panel once a guess is available.
    /// </summary>
    void UpdateChallengeData() {
        var now = DateTime.UtcNow;

        if (FunAreaPanel.activeSelf) {
            int guessCount = guessingGame.GetAvailableGuessCount();
            bool isGuessAvailable = guessCount > 0;

            // Editor shortcut: LeftShift credits a guess when none is left.
            if (!isGuessAvailable && IsEditorKey(KeyCode.LeftShift)) {
                guessingGame.CreditGuess();
                return;
            }
            GuessUnavailableIndicator.SetActive(!isGuessAvailable);
            GuessAvailBadge.SetActive(isGuessAvailable);

            if (!isGuessAvailable) {
                int seconds = guessingGame.GetSecondsToNextGuess();
                int sec = seconds % 60;
                int minutes = (seconds / 60) % 60;
                int hours = seconds / (60 * 60);
                // Hours are dropped from the countdown when zero: 125 seconds shows 02:05, and
                // 3725 shows 01:02:05.
                var fmt = (hours != 0) ? "{0:D2}:{1:D2}:{2:D2}" : "{1:D2}:{2:D2}";
                GuessTimerText.text = string.Format(fmt, hours, minutes, sec);
            } else {
                GuessUnavailablePanel.SetActive(false);
                GuessAvailBadge.SetActive(true);
                GuessAvailableCounter.text = "+" + guessCount;
            }

            if (GuessUnavailablePanel.activeSelf) {
                if (isGuessAvailable) {
                    GuessUnavailablePanel.SetActive(false);
                }
            }
        }
    }


    //*** editor slimes ***
    void Update() {
        // Each frame runs the UI timers first. In play mode it then runs the touch pass (one
        // buffer swap per finger), bubbles, a final swap, velocity integration with friction,
        // constraint relaxation, credits, child updates and the mesh upload.
        targetSlimeMoveAudioVol = 0;

        // The share preview cycles the GIF frames by moving the shown frame to the back of the
        // queue every 0.2 seconds.
        if (SharePanel.activeInHierarchy && Time.time - lastShareImageSwapTime > 0.2f) {
            if (shareImages != null && shareImages.Count > 0) {
                lastShareImageSwapTime = Time.time;
                var img = shareImages.Dequeue();
                ShareImage.GetComponent<RawImage>().texture = img;
                shareImages.Enqueue(img);
            }
        }


        UpdateChallengeData();
        UpdateNewProtoData();

        // Outside play mode the loop sound stops, the onboarding animation is held at its start,
        // and nothing is simulated.
        if (!isPlayMode()) {
            if (audioSlimeMove.isPlaying) {
                audioSlimeMove.volume = 0;
                audioSlimeMove.Stop();
            }
            if (OnboardPanel.activeInHierarchy) {
                var anim = OnboardPanel.GetComponent<Animator>();
                anim.Play("FingerSwipe", 0, 0);
            }
            lastFpsCounterDisplay = Time.time;
            return;
        }

        // Lerp(dt, avg, 0.05) keeps 95% of the newest frame time, so the average tracks recent
        // frames closely; the 10-second log prints its inverse.
        avgFrameDuration = Mathf.Lerp(Time.deltaTime, avgFrameDuration, 0.05f);
        if (Time.time - lastFpsCounterDisplay > 10) {
            Debug.Log("--- FPS: " + (1f / avgFrameDuration).ToString("##.00"));
            lastFpsCounterDisplay = Time.time;
        }

        if (Input.GetKeyDown(KeyCode.Tab)) {
            SavePanel.SetActive(!SavePanel.activeSelf);
        }

        // BackQuote swaps the active light between the directional and point lights.
        if (Input.GetKeyDown(KeyCode.BackQuote)) {
            if (slimelight == PointLight) {
                PointLight.gameObject.SetActive(false);
                slimelight = DirectionalLight;
            } else {
                DirectionalLight.gameObject.SetActive(false);
                slimelight = PointLight;
            }
            slimelight.gameObject.SetActive(true);
        }
        // Ambient light follows the inspector colour, written only when it differs.
        if (RenderSettings.ambientLight != ambientLightColor) {
            RenderSettings.ambientLight = ambientLightColor;
        }

        if (slimeMoveClipName != audioSlimeMove.clip.name) { // avoid overkill editor calls
            audioSlimeMove.Stop();
            slimeMoveClipName = audioSlimeMove.clip.name;
        }


        // The loop sound is kept playing in play mode; its volume decides whether it is heard.
        if (!audioSlimeMove.isPlaying) {
            audioSlimeMove.Play(); // will play loop
        }

        HandleDeviceShake();

        // Each frame starts with only permanently fixed vertices fixed. Bubble vertices keep their
        // flags so sticky bubbles stay pinned, and isLastFixed keeps the previous frame's state.
        for (int i = 0; i < vecData.Length; i++) {
            if (!vecData[i].isBubble) {
                vecData[i].isLastFixed = vecData[i].isCurrentlyFixed;
                vecData[i].isCurrentlyFixed = vecData[i].isPermanentlyFixed;
            }
            vecData[i].isFlipped = false;
        }

        // Copy of the live touches, to which the simulated onboarding finger is added.
        var fingers = new List<LeanFinger>(LeanTouch.Fingers);
        //创建仿真的finger，加到fingers列表里，下次调用的时候，直接根据finger的属性判断这个finger是走过去的还是走回来的
        Vector3 scale = DemoFinger.transform.localScale;
        // The demo finger runs while the onboarding panel is visible and DemoFinger's z scale is
        // under 0.9, its screen position tracking DemoFinger. When that ends, it is sent for one
        // more frame with Set false and then dropped.
        if (OnboardPanel.activeSelf && scale.z < 0.9f) { //当前demoFinger存在
            Vector2 demoFingerScreenPos = Camera.main.WorldToScreenPoint(DemoFinger.transform.position);
            if (demoFinger == null) { //第一次进入的时候，为demoFinger构建LeanFinger模型
                demoFinger = new LeanFinger();
                // Index 99 marks the demo finger; the credit and isFingerActive code skips that
                // index.
                demoFinger.Index = 99;
                demoFinger.StartScreenPosition = demoFingerScreenPos;
                demoFinger.LastScreenPosition = demoFingerScreenPos;
                demoFinger.StartedOverGui = false;
                demoFinger.LastSet = false;
                demoFinger.Set = true;
                demoFinger.TotalDeltaMagnitude = 0.0f;
                demoFinger.Age = 0.0f;
            } else { //否则复用已经创建的LeanFinger模型
                demoFinger.LastSet = true;
                demoFinger.Age += Time.unscaledDeltaTime;
            }
            demoFinger.LastScreenPosition = demoFinger.ScreenPosition;
            demoFinger.ScreenPosition = demoFingerScreenPos;

            fingers.Add(demoFinger);
        } else if (demoFinger != null && demoFinger.Set) {
            demoFinger.LastSet = true;
            demoFinger.Set = false;
            fingers.Add(demoFinger);
        } else {
            demoFinger = null;
        }


        isFingerActive = false;

        foreach (var finger in fingers) {
            if (finger.StartedOverGui) {
                continue;
            }
            // Per-finger data persists across frames, keyed by Lean finger index.
            if (!fingerDataDict.ContainsKey(finger.Index)) {
                fingerDataDict[finger.Index] = new FingerData();
            }

            var fingerData = fingerDataDict[finger.Index];
            // Finger screen points are projected at the slime's distance from the camera and
            // turned into slime-local coordinates, so posDif is this frame's local movement.
            float zFromCam = Vector3.Distance(transform.position, Camera.main.transform.position);

            Vector3 lastFingerPos = transform.InverseTransformPoint(finger.GetLastWorldPosition(zFromCam));
            Vector3 fingerPos = transform.InverseTransformPoint(finger.GetWorldPosition(zFromCam));

            Vector3 posDif = fingerPos - lastFingerPos;
            // A new touch sets the target to full volume and lifts the volume to at least 0.7
            // immediately.
            if (finger.Down) {
                targetSlimeMoveAudioVol = 1;
                audioSlimeMove.volume = Mathf.Max(targetSlimeMoveAudioVol, 0.7f);
                fingerData.averageLocalDelta = Vector3.zero;
                if (isStartAudioPlaying && !audioSlimeStart.isPlaying) {
                    audioSlimeStart.Play();
                }
            }
            // Any real finger moving more than 0.05 local units dismisses onboarding.
            if (finger != demoFinger && posDif.magnitude > 0.05f) {
                OnboardPanel.SetActive(false);
            }

            if (finger.Index != 99) { //如果是自动面板引导不注入
                if (posDif.magnitude > 0.05f) {
                    isFingerActive = true;
                }

                // Lifting a real finger pays FINGER_UP_CREDIT, at most once per half second.
                if (finger.Up && Time.time - lastFingerUpCreditTime > 0.5) {
                    AddCredits(FINGER_UP_CREDIT);
                    lastFingerUpCreditTime = Time.time;
                }
            }

            fingerData.averageLocalDelta = Vector3.Lerp(fingerData.averageLocalDelta, posDif, 0.5f);

            float fingerMoveLength = posDif.magnitude;
            // The move sound target rises with three times the movement length, capped at 1: a 0.2
            // move targets 0.6.
            targetSlimeMoveAudioVol = Mathf.Min(1, Mathf.Max(targetSlimeMoveAudioVol, fingerMoveLength * 3));

            // Each finger works on a fresh buffer: the previous result becomes prevPos, and
            // CalculateFingerTouch fills the other buffer.
            prevPos = newPos;
            newPos = (newPos == newPos1) ? newPos2 : newPos1; // swap verts

            // The vertex sweep starts at the edge the finger is moving toward: moving in positive
            // x gives dx -1, starting from column xmax-2.
            int dx = posDif.x <= 0 ? 1 : -1;
            int dy = posDif.y <= 0 ? 1 : -1;

            // Long moves are split into up to 5 stages of about 0.4 units each. A move of 1.0
            // gives 3 stages, at 0, 1/3 and 2/3 of the way from the last position.
            int stages = Math.Max(1, Math.Min(5, Mathf.CeilToInt(posDif.magnitude / 0.4f))); // minimum 1, max 5 stages

            for (int stageId = 0; stageId < stages; stageId++) {
                Vector3 fingerTmpPos = Vector3.Lerp(lastFingerPos, fingerPos, stageId / (float)stages);
                int startY = dy > 0 ? 1 : ymax - 2;
                // Only rows and columns 1..max-2 are visited, so CalculateFingerTouch can read all
                // six neighbours without leaving the grid.
                for (int y = startY; y < ymax - 1 && y > 0; y += dy) {
                    int startX = dx > 0 ? 1 : xmax - 2;
                    for (int x = startX; x < xmax - 1 && x > 0; x += dx) {
                        int vi = y * xmax + x;
                        CalculateFingerTouch(finger, vi, ref prevPos[vi], ref fingerTmpPos, ref posDif);
                    }
                }
            }
        }

        // Bubbles are added after the touches, and CreateBubbleEffect skips vertices a finger
        // pinned this frame.
        CreateBubbleEffect();

        // A final swap and full copy make newPos start as the touch result, which prevPos also
        // holds.
        prevPos = newPos;
        newPos = (newPos == newPos1) ? newPos2 : newPos1;
        for (int i = 0; i < vecData.Length; i++) {
            newPos[i] = prevPos[i];
        }

        // Friction is 0.3 while a shake keeps physics speed more than 10% above physicsSpeed;
        // otherwise it is velocityDecay.
        float fri = (currentPhysicsSpeed > physicsSpeed * 1.1f) ? 0.3f : velocityDecay;
        float debugVelocity = 0;
        for (int t = 0; t < 1; t++) { // may need to iterate more than once after changing array order
            // Physics strength is speed to the fourth power: 0.5 gives 0.0625, so lowering the
            // squish slider weakens spring forces steeply.
            physicsStrength = Mathf.Pow(currentPhysicsSpeed, 4);
            for (int i = 0; i < vecData.Length; i++) {
                // Sum of speeds before damping; CalculateCredits treats more than 2.5 as the slime
                // moving on its own.
                debugVelocity += vecData[i].velocity.magnitude;
                if (vecData[i].isCurrentlyFixed) {
                    vecData[i].velocity = Vector3.zero;
                    continue;
                }
                // Free vertices lose fri of their velocity each frame and move by the remainder.
                vecData[i].velocity *= 1f - fri;
                newPos[i] += vecData[i].velocity; // this is an alternative method to apply velocity without making the calculations in + y
            }

            // Relaxation order: with xmid 20, xid 0..20 visits columns 20 down to 0 and xid 21..40
            // visits 21 to 40, rows likewise. So each vertex is processed once, sweeping out from
            // the middle.
            for (int yid = 0; yid < ymax; yid++) {
                for (int xid = 0; xid < xmax; xid++) {
                    int xqu = xmid - xid;
                    if (xqu < 0) {
                        xqu = xmid - xqu;
                    }
                    int yqu = ymid - yid;
                    if (yqu < 0) {
                        yqu = ymid - yqu;
                    }
                    var vi = yqu * xmax + xqu;
                    ApplyMaterialStretch(vi);
                }
            }
        }
        ApplySpecialEffects();

        CalculateCredits(debugVelocity);

        // One-time first-run frame rate report, once the player has moved the slime for over 3
        // seconds and the app has run 10 seconds.
        if (isFingerActive && slimeMoveTime > 3 && isFirstRun && Time.time > 10f) {
            int fps = GetRoundedFPS();
            var eventData = new Dictionary<string, object> {
                    {  "fps", fps },
                    {  "slime", slimeName },
                    {  "activeTier", Graphics.activeTier.ToString() },
                    {  "shaderLevel", SystemInfo.graphicsShaderLevel },
                    {  "graphicsDevType", SystemInfo.graphicsDeviceType.ToString() },
                    {  "graphicsDevName", SystemInfo.graphicsDeviceName },
                    {  "devName", SystemInfo.deviceName },
                    {  "devModel", SystemInfo.deviceModel }
                };
            AnalyticsEvent("FirstFPS", eventData);
            AnalyticsEvent(fps == 30 ? "FirstFPS-Fast" : "FirstFPS-Slow", eventData);
            isFirstRun = false;
        }
        // In the editor, inspector changes to the override colour apply live. Turning the override
        // off restores the default hue with zero saturation and value offsets.
        if (Application.isEditor) {
            if (!overrideTextureHue) {
                if (lastOverrideTextureHue) {
                    ChangeTextureHueSaturation(ConvertSlimeTextureHSVToColor(defaultTextureHue, 0, 0));
                    lastOverrideTextureHue = overrideTextureHue;
                }
            } else if (!lastOverrideTextureHue || lastTextureOverrideColor != textureOverrideColor) {
                ChangeTextureHueSaturation(textureOverrideColor);
            }
        }

        // Children follow newPos after physics, then the mesh is uploaded.
        UpdateChildSlimes();
        RecalcNormals();

        // A rising volume moves 20% toward the target per frame (1 - 0.8). A falling one uses
        // movementSoundDecayDuration: 0.8 keeps 80%, so from 1 toward 0 it goes 0.8, 0.64 and on.
        float volumeLerp = (audioSlimeMove.volume < targetSlimeMoveAudioVol) ? 0.8f : movementSoundDecayDuration;
        audioSlimeMove.volume = Mathf.Lerp(targetSlimeMoveAudioVol, audioSlimeMove.volume, volumeLerp);

        // reset vars back to normal
        currentPhysicsSpeed = Mathf.Lerp(physicsSpeed, currentPhysicsSpeed, GameUtils.LerpTimeFactor(0.8f));
    }

    /// <summary>
    /// Writes vertex i's new position into newPos from prevPos. The vertex stays put outside the
    /// finger's area, is released on lift, pops a bubble on contact, or is dragged by the finger
    /// with the move limited by neighbour distances and flip protection.
    /// </summary>
    void CalculateFingerTouch(LeanFinger finger, int i, ref Vector3 pos, ref Vector3 fingerPos, ref Vector3 fingerDistance) {
        // Squared distance in xy over radius squared: 1 at the rim, so dist > 1 means outside.
        float dist = ((pos.x - fingerPos.x) * (pos.x - fingerPos.x) +
                      (pos.y - fingerPos.y) * (pos.y - fingerPos.y)) /
                     (fingerRadius * fingerRadius);

        if (dist > 1) {
            newPos[i] = prevPos[i];
            return;
        }

        // Falloff is 1 at the centre and 0 at the rim, then passed through a sigmoid. With
        // fingerStrength 1 the centre weight is about 1.0, and it falls to 0.25 at about 81% of
        // the radius.
        dist = 1 - Mathf.Sqrt(dist);
        dist = 1.0f / (1 + Mathf.Exp(-9 * ((fingerStrength + 1) * dist - 0.5f)));

        // Weights of 0.25 or less are ignored, which trims the soft outer ring.
        if (dist <= 0.25f) {
            newPos[i] = prevPos[i];
            return;
        }
        // On lift the vertex stays put but gets a z push of -2 × physics speed × stickiness: -1
        // with speed 1 and stickiness 0.5.
        if (finger.Up) {
            newPos[i] = prevPos[i];
            vecData[i].velocity += new Vector3(0, 0, -2.0f * currentPhysicsSpeed * materialStickiness);
            if (!audioSlimeStop.isPlaying) {
                audioSlimeStop.Play();
            }
            return;
        }
        // Only a sticky bubble's centre has childBubbles. Touching it clears the flags of the
        // centre and its 8 neighbours, flattens the centre's z to 0, and pays FINGER_UP_CREDIT
        // outside onboarding.
        if (vecData[i].childBubbles != null) {
            foreach (var child in vecData[i].childBubbles) {
                vecData[child].isBubble = false;
            }
            vecData[i].isBubble = false;
            vecData[i].childBubbles = null;
            prevPos[i] = GameUtils.SetV3xyz(prevPos[i], null, null, 0);
            newPos[i] = prevPos[i];
            audioBubblePop.Play();
            if (!OnboardPanel.activeSelf) {
                AddCredits(FINGER_UP_CREDIT);
            }
            return;
        }
        // Other bubble vertices are held in place.
        if (vecData[i].isBubble) {
            newPos[i] = prevPos[i];
            return;
        }

        // With isFixedDuringSwipe set, a dragged vertex is pinned against velocity and springs for
        // this frame.
        vecData[i].isCurrentlyFixed = vecData[i].isPermanentlyFixed || isFixedDuringSwipe;
        float newVertX = pos.x + fingerDistance.x * dist;
        float newVertY = pos.y + fingerDistance.y * dist;

        // The six neighbours that share triangles with i under Init's split: right, below, left,
        // above, above-right and below-left.
        var v1 = prevPos[i + 1];
        var v2 = prevPos[i - xmax];
        var v3 = prevPos[i - 1];
        var v4 = prevPos[i + xmax];
        var v5 = prevPos[i + 1 + xmax];
        var v6 = prevPos[i - 1 - xmax];

        Vector3 newVects = new Vector3(newVertX, newVertY, pos.z);

        float sqDx = (newVects.x - v1.x) * (newVects.x - v1.x) + (newVects.y - v1.y) * (newVects.y - v1.y);
        float sqSx = (newVects.x - v3.x) * (newVects.x - v3.x) + (newVects.y - v3.y) * (newVects.y - v3.y);
        float sqDy = (newVects.x - v4.x) * (newVects.x - v4.x) + (newVects.y - v4.y) * (newVects.y - v4.y);
        float sqSy = (newVects.x - v2.x) * (newVects.x - v2.x) + (newVects.y - v2.y) * (newVects.y - v2.y);

        // If the move would put i more than xSize × relativeMovementConstraint from its right,
        // left, upper or lower neighbour, the position reverts to prevPos. With size 10 and 0.2
        // that limit is 2 units, eight grid cells.
        if (sqDx > xSize * xSize * relativeMovementConstraint * relativeMovementConstraint || sqSx > xSize * xSize * relativeMovementConstraint * relativeMovementConstraint ||
                sqDy > ySize * ySize * relativeMovementConstraint * relativeMovementConstraint || sqSy > ySize * ySize * relativeMovementConstraint * relativeMovementConstraint) {
            newVects = pos;
        }

        float z2 = pos.z;
        // A positive press pushes z up to pos.z + dist × strength, but not past 3.4 × strength ×
        // (0.5 + dist / 2); a negative press mirrors this with Max.
        if (fingerPressStrength > 0) {
            z2 = Mathf.Min(3.4f * fingerPressStrength * (dist * 0.5f + 0.5f), pos.z + dist * fingerPressStrength);
        } else {
            z2 = Mathf.Max(3.4f * fingerPressStrength * (dist * 0.5f + 0.5f), pos.z + dist * fingerPressStrength);
        }
        // Smooths z: 0.3 × pressed depth + 0.7 × old depth, weighted 6, plus the four axis
        // neighbours weighted 1 each, all over 10.
        z2 = (6 * Mathf.Lerp(z2, pos.z, 0.7f) + v1.z + v3.z + v4.z + v2.z) / 10f;
        newVects.z = z2;

        if (flipProtectionLevel != FlipProtectionLevel.None) {
            // Levels from Interpolate50 through Interpolate75 cut the move short wherever it would
            // cross the edge opposite i in any of its six triangles.
            if (flipProtectionLevel >= FlipProtectionLevel.Interpolate50 && flipProtectionLevel <= FlipProtectionLevel.Interpolate75) {
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v1, ref v2);
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v2, ref v6);
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v6, ref v3);
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v3, ref v4);
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v4, ref v5);
                newVects = HandleTriangleFlip(ref pos, ref newVects, ref v5, ref v1);
            }

            // Interpolate75 and above also revert the move if any triangle around i winds the
            // wrong way.
            if (flipProtectionLevel >= FlipProtectionLevel.Interpolate75) {
                if (IsFlip(v1 - newVects, v2 - newVects) || IsFlip(v2 - newVects, v6 - newVects) ||
                        IsFlip(v6 - newVects, v3 - newVects) || IsFlip(v3 - newVects, v4 - newVects) ||
                        IsFlip(v4 - newVects, v5 - newVects) || IsFlip(v5 - newVects, v1 - newVects)) {
                    newVects = pos;
                }
            }
        }
        newPos[i] = newVects;
    }
    /// <summary>
    /// Grid index of column x, row y: vi(3, 2) = 3 + 2 × 41 = 85.
    /// </summary>
    public int vi(int x, int y) {
        return x + y * xmax;
    }
    /// <summary>
    /// Rotates the light once every 4 seconds: at t = 1 the angle is π/2, and the light looks along
    /// (0, 1, -0.05).
    /// </summary>
    void ApplySpecialEffects() {
        if (specialEffect == SpecialEffect.LightRotate) {
            var ang = Time.time % 4 / 4f * Mathf.PI * 2;
            var pos = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), -0.05f);
            slimelight.transform.localRotation = Quaternion.LookRotation(pos);
        }
    }

    /// <summary>
    /// Relaxes each active constraint owned by vertex i, moving both ends along the line between
    /// them and adding the same shift to their velocities. Fixed ends stay put, except bubble ends,
    /// which follow in xy only.
    /// </summary>
    void ApplyMaterialStretch(int i) {
        var cons = vecData[i].constraints;
        int conCount = cons.Count;
        for (int j = 0; j < conCount; j++) {
            var con = cons[j];
            if (!con.isActive) {
                continue;
            }
            // A distance of 0 leaves pos as the zero vector, so coincident points exert nothing.
            var pos = newPos[con.i] - newPos[i];
            float dist = pos.magnitude;
            if (dist > 0) {
                // Factor = (1 - rest × (2 - tightnessFactor) / dist) × stretchFactor ×
                // physicsStrength × strength. Rest 0.25, dist 0.5, tightness 1, stretch 0.49 and
                // strengths 1 give 0.245, so each end moves 0.1225 toward the other; a closer pair
                // gets a negative factor and is pushed apart.
                var friction = (1 - (con.restDistance * (2 - tightnessFactor)) / dist) * stretchFactor * physicsStrength * con.strength;
                pos.Set(pos.x * friction, pos.y * friction, pos.z * friction);
            }
            if (!vecData[i].isCurrentlyFixed) {
                vecData[i].velocity.Set(vecData[i].velocity.x + pos.x, vecData[i].velocity.y + pos.y, vecData[i].velocity.z + pos.z);
                newPos[i].Set(newPos[i].x + pos.x, newPos[i].y + pos.y, newPos[i].z + pos.z);
            } else if (vecData[i].isBubble) {
                newPos[i] += GameUtils.SetV3xyz(pos, null, null, 0);
            }
            if (!vecData[con.i].isCurrentlyFixed) {
                vecData[con.i].velocity.Set(vecData[con.i].velocity.x - pos.x, vecData[con.i].velocity.y - pos.y, vecData[con.i].velocity.z - pos.z);
                newPos[con.i].Set(newPos[con.i].x - pos.x, newPos[con.i].y - pos.y, newPos[con.i].z - pos.z);
            } else if (vecData[con.i].isBubble) {
                newPos[con.i] -= GameUtils.SetV3xyz(pos, null, null, 0);
            }
        }
    }

    /// <summary>
    /// Occasionally raises a random vertex into a bubble and pulls its 8 neighbours around it. With
    /// isStickyBubble, the bubble's vertices stay pinned until a finger pops the centre.
    /// </summary>
    void CreateBubbleEffect() {
        // The chance per frame is 1 in (int)((1 - frequency) × 250): 0.6 gives 1 in 100, 0.99
        // gives 1 in 2, and 1 gives every frame.
        if (bubbleFrequency > 0 && UnityEngine.Random.Range(0, (int)((1 - bubbleFrequency) * 250)) == 0) {
            // The centre stays 3 cells in, so the 7x7 free-area check below stays on the grid.
            int x = UnityEngine.Random.Range(3, xmax - 3);
            int y = UnityEngine.Random.Range(3, ymax - 3);

            int i = vi(x, y);
            bool isSpotFree = true;
            // Any bubble vertex in the 7x7 block around the pick cancels this bubble.
            for (int yt = y - 3; yt <= y + 3; yt++) {
                for (int xt = x - 3; xt <= x + 3; xt++) {
                    if (vecData[vi(xt, yt)].isBubble) {
                        isSpotFree = false;
                        break;
                    }
                }
                if (!isSpotFree) {
                    break;
                }
            }
            // A spot off screen or under the UI is rejected.
            var objPos = transform.TransformPoint(newPos[i]);

            if (!GameUtils.IsWorldVectorInScreen(objPos) || GameUtils.IsWorldVectorOverGUI(objPos)) {
                isSpotFree = false;
            }
            // A vertex pinned this frame, such as one under a finger, is not bubbled.
            if (!vecData[i].isCurrentlyFixed) {
                if (isSpotFree) {
                    // The centre's z is set to -2.5 (-3 for sticky), and the neighbours to
                    // positive depths.
                    float bubbleTopZ = -2.5f;
                    float bubbleDownZ = 0.5f;
                    if (isStickyBubble) {
                        bubbleTopZ = -3f;
                        bubbleDownZ = 0.5f;
                    }
                    newPos[i] = GameUtils.SetV3xyz(newPos[i], null, null, bubbleTopZ);
                    var bulkVertices = new List<int> {
                            vi(x+1, y), vi(x-1, y), vi(x, y+1), vi(x, y-1),
                            vi(x+1, y+1), vi(x-1, y+1), vi(x+1, y-1), vi(x-1, y-1)
                        };

                    if (isStickyBubble) {
                        vecData[i].isBubble = true;
                        vecData[i].isCurrentlyFixed = true;
                        vecData[i].childBubbles = bulkVertices;
                    }
                    foreach (int v in bulkVertices) {
                        int xr = v % xmax;
                        int yr = v / xmax;
                        if (vecData[v].isBubble || vecData[v].isCurrentlyFixed) {
                            continue;
                        }
                        if (Mathf.Abs(xr - x) == 2 || Mathf.Abs(yr - y) == 2) {
                            if (Mathf.Abs(xr - x) == 1 || Mathf.Abs(yr - y) == 1) {
                                // avoid sharp corners
                                float newVertX = newPos[v].x + (newPos[i].x - newPos[v].x) * 0.12f;
                                float newVertY = newPos[v].y + (newPos[i].y - newPos[v].y) * 0.12f;
                                newPos[v] = GameUtils.SetV3xyz(newPos[v], newVertX, newVertY, bubbleDownZ * 0.3f);
                            } else {
                                newPos[v] = GameUtils.SetV3xyz(newPos[v], null, null, bubbleDownZ * 0.4f);
                            }
                        } else if (Mathf.Abs(xr - x) == 1 && Mathf.Abs(yr - y) == 1) {
                            float newVertX = newPos[v].x + (newPos[i].x - newPos[v].x) * 0.12f;
                            float newVertY = newPos[v].y + (newPos[i].y - newPos[v].y) * 0.12f;
                            newPos[v] = GameUtils.SetV3xyz(newPos[v], newVertX, newVertY, bubbleDownZ * 0.6f);
                        } else {
                            newPos[v] = GameUtils.SetV3xyz(newPos[v], null, null, bubbleDownZ);
                        }
                        if (isStickyBubble) {
                            vecData[v].isBubble = true;
                            vecData[v].isCurrentlyFixed = true;
                        }
                    }
                    // The bubble sound plays at a random pitch of 0.5 to 0.7 unless it is already
                    // playing.
                    if (!audioBubble.isPlaying) {
                        audioBubble.pitch = UnityEngine.Random.Range(0.5f, 0.7f);
                        audioBubble.Play();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pays MOVEMENT_CREDIT for each whole second the slime moves, either by a real finger or,
    /// outside onboarding, by total vertex speed over 2.5. 2.5 seconds pays 440 and carries 0.5
    /// forward.
    /// </summary>
    void CalculateCredits(float totalSlimeVelocity) {
        bool isCreditActive = isFingerActive || (!OnboardPanel.activeSelf && totalSlimeVelocity > 2.5f);
        if (isCreditActive) {
            slimeMoveTime += Time.deltaTime;
            subCredit += Time.deltaTime;
            while (subCredit > MOVEMENT_CREDIT_SECONDS) {
                AddCredits(MOVEMENT_CREDIT);
                subCredit -= 1;
            }
        }
        if (isCurrencyActive && InfoPanel.activeSelf) {
            InfoPanelAnim.SetBool("IsActive", isCreditActive);
        }
    }

    /// <summary>
    /// Cross-product z of two edge vectors from the vertex. Walking from right (1,0) to below
    /// (0,-1) gives -1 for a normal triangle, so positive means reversed winding.
    /// </summary>
    bool IsFlip(Vector3 v1, Vector3 v2) {
        return Vector3.Cross(v1, v2).z > 0;
    }
    /// <summary>
    /// Intersects the move from a1 to a2 with the line through b1 and b2. If the crossing lies on
    /// the move, it returns the point 90% of the way from a1 to the crossing with a2's z, otherwise
    /// a2: a1 (0,0), a2 (2,0) and a vertical line at x = 1 give (0.9, 0).
    /// </summary>
    Vector3 HandleTriangleFlip(ref Vector3 a1, ref Vector3 a2, ref Vector3 b1, ref Vector3 b2) {
        var det = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);

        // Parallel lines never cross, so the move is kept.
        if (det == 0) {
            return a2;
        }
        float intx =
            ((a1.x * a2.y - a1.y * a2.x) * (b1.x - b2.x) - (a1.x - a2.x) * (b1.x * b2.y - b1.y * b2.x)) / det;

        float inty =
            ((a1.x * a2.y - a1.y * a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x * b2.y - b1.y * b2.x)) / det;

        // The crossing is tested along x, or along y for a vertical move; a crossing exactly at a1
        // counts, one exactly at a2 does not.
        if (a1.x < a2.x) {
            if (intx < a1.x || intx >= a2.x) {
                return a2;
            }
        } else if (a1.x > a2.x) {
            if (intx > a1.x || intx <= a2.x) {
                return a2;
            }
        } else if (a1.y < a2.y) {
            if (inty < a1.y || inty >= a2.y) {
                return a2;
            }
        } else if (a1.y > a2.y) {
            if (inty > a1.y || inty <= a2.y) {
                return a2;
            }
        } else {
            Debug.LogError("points are identical. This should never happen");
            return a2;
        }

        intx = Mathf.Lerp(a1.x, intx, 0.9f);
        inty = Mathf.Lerp(a1.y, inty, 0.9f);

        return new Vector3(intx, inty, a2.z);
    }

    /// <summary>
    /// Formats both components with three decimals, e.g. (0.250, -1.000).
    /// </summary>
    private string Vector2ToString(Vector2 v) {
        return string.Format("({0:0.000}, {1:0.000})", v.x, v.y);
    }


    /// <summary>
    /// Uploads newPos and lets the mesh compute normals. It then mirrors any normal with positive z
    /// to negative z, so all normals face the same side, and updates the refraction UVs.
    /// </summary>
    void RecalcNormals() {
        mesh.vertices = newPos;
        mesh.RecalculateNormals();
        var normals = mesh.normals;

        for (int i = 0; i < normals.Length; i++) {
            if (normals[i].z > 0) {
                normals[i].Set(normals[i].x, normals[i].y, -normals[i].z);
                normals[i].Normalize();
            }
        }

        mesh.normals = normals;

        CalculateRefractions();
    }

    /// <summary>
    /// Sets each UV to the vertex's normalized xy position minus refractionLevel times the z step
    /// from its left (u) or lower (v) neighbour. x = -5 maps to u 0, and the first column and row
    /// get no offset.
    /// </summary>
    void CalculateRefractions() {
        if (refractionLevel != 0 || isRefractionChanged) {
            for (int y = 0; y < ymax; y++) {
                for (int x = 0; x < xmax; x++) {
                    int id = y * xmax + x;
                    var deltaRefractionX = x == 0 ? 0 : (newPos[id].z - newPos[id - 1].z) * refractionLevel;
                    var deltaRefractionY = y == 0 ? 0 : (newPos[id].z - newPos[id - xmax].z) * refractionLevel;
                    uvs[id] = new Vector2(-deltaRefractionX + (newPos[id].x + xSize * 0.5f) / xSize, -deltaRefractionY + (newPos[id].y + ySize * 0.5f) / ySize);
                }
            }
            isRefractionChanged = refractionLevel != 0;
            mesh.uv = uvs;
        }
    }

    /// <summary>
    /// Alternative normal calculation that sums face normals per vertex. Vertices of triangles
    /// facing +z are marked flipped and those normals are tilted to z -0.2 before normalizing; torn
    /// vertices get Vector3.forward.
    /// </summary>
    void RecalcNormalsFromTriangles() {
        var norms = new Vector3[newPos.Length];
        for (int i = 0; i < tris.Length; i += 3) {
            int i1 = tris[i + 0];
            int i2 = tris[i + 1];
            int i3 = tris[i + 2];

            Vector3 v1 = newPos[i2] - newPos[i1];
            Vector3 v2 = newPos[i3] - newPos[i1];

            Vector3 normal = Vector3.Cross(v1, v2).normalized;
            if (normal.z > 0) {
                vecData[i1].isFlipped = vecData[i2].isFlipped = vecData[i3].isFlipped = true;
                var resetNormal = new Vector3(normal.x, normal.y, -0.2f);
                normal = resetNormal.normalized;
            }
            norms[i1] += normal;
            norms[i2] += normal;
            norms[i3] += normal;
        }


        for (int y = 0; y < ymax; y++) {
            for (int x = 0; x < xmax; x++) {
                int id = y * xmax + x;
                if (vecData[id].isTorn) {
                    norms[id] = Vector3.forward;
                } else {
                    norms[id] = norms[id].normalized;
                }
            }
        }

        mesh.vertices = newPos;
        mesh.normals = norms;
    }

    /// <summary>
    /// Slider handler: sets the base physics speed that currentPhysicsSpeed settles back to.
    /// </summary>
    public void OnSquishChange(float v) {
        physicsSpeed = v;
    }

    /// <summary>
    /// Saves the current slime and its icon to the asset paths. A name not yet in SlimeList.txt is
    /// appended, and the list is rebuilt.
    /// </summary>
    public void OnSave() {
        if (slimeName.Trim() == string.Empty) {
            return;
        }
        if (renderQuality != RenderQuality.High) {
            Debug.LogError("Saving only allowed when RENDER_QUALITY == RenderQuality.High");
            return;
        }

        SlimeStorage.Save(SlimeStorage.GetAssetFname(slimeName), this);
        SaveIcon(SlimeStorage.GetAssetIconFname(slimeName));
        var result = GameUtils.ReadFromFile(Path.Combine(Application.streamingAssetsPath, "SlimeList.txt"));
        var splitChar = new string[] { "\r\n", "\n" };
        string[] srcList = result.text.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
        bool isNewSlime = true;
        foreach (var line in srcList) {
            // Only the part before ; is compared, so existing entries with costs still match.
            var name = line.Split(';')[0];
            if (name == slimeName) {
                isNewSlime = false;
                break;
            }
        }
        if (isNewSlime) {
            // Appended without a cost, so the new entry is free.
            StreamWriter sw = new StreamWriter(Path.Combine(Application.streamingAssetsPath, "SlimeList.txt"), true);
            sw.WriteLine(slimeName);
            sw.Close();
        }
        CreateSlimeList();
    }
    /// <summary>
    /// Renders the slime and child layers to a 256x256 texture through the icon camera, which is on
    /// only for this render.
    /// </summary>
    Texture2D RenderSlimeIcon() {
        TxCamera.gameObject.SetActive(true);

        var iconRender = GameUtils.RenderToTexture(TxCamera, 256, 256, slimeRenderLayers);
        TxCamera.gameObject.SetActive(false);
        return iconRender;
    }

    /// <summary>
    /// Encodes the icon render as JPEG and writes it to path.
    /// </summary>
    public void SaveIcon(string path) {
        var icon = RenderSlimeIcon();
        var bytes = icon.EncodeToJPG();
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Starts building the share GIF. It resets the record button, logs a Record event, shows share
    /// onboarding the first time, hides the credit panel and starts the share timer before
    /// RenderGif.
    /// </summary>
    public void OnRecord() {
        PlayerPrefs.Save();
        if (isCurrencyActive) {
            InfoPanelAnim.SetBool("IsActive", false);
        }

        OnResetRecording();
        var eventData = new Dictionary<string, object>() {
                { "slime", slimeName },
                { "shareCount", PlayerPrefs.GetInt("ShareCount", 0) },
                { "shareExCount", PlayerPrefs.GetInt("ShareExCount", 0) },
            };
        AnalyticsEvent("Record", eventData);

        // Share onboarding shows once, tracked by the ShareOnboard key; LeftShift in the editor
        // shows it again.
        if (PlayerPrefs.GetInt("ShareOnboard", 0) == 0 || IsEditorKey(KeyCode.LeftShift)) {
            PlayerPrefs.SetInt("ShareOnboard", 1);
            ShareOnboardPanel.SetActive(true);
        }

        InfoPanel.SetActive(false);
        appTimer.Start(TimerSection.shareTime); // fake share start
        StartCoroutine(RenderGif());
    }

    /// <summary>
    /// Shows the first round(count × t) segments: with 10 segments, t 0.34 shows 3.
    /// </summary>
    void SetProgressBar(float t) {
        int activeCount = Mathf.RoundToInt(ProgressBar.childCount * t);
        for (int i = 0; i < ProgressBar.childCount; i++) {
            ProgressBar.GetChild(i).GetComponent<Image>().enabled = (i < activeCount);
        }
    }

    /// <summary>
    /// Renders 20 framed images, each showing one stored capture and a finger marker. It encodes
    /// them with GifEncoderThreaded into share.gif while polling progress, then opens the share
    /// panel on the first frame.
    /// </summary>
    IEnumerator RenderGif() {
        WaitPanel.SetActive(true);
        GameUtils.FindDeepChild(PlayRecordPanel, "LabelBackground").SetActive(displayLabel.Length > 0);
        GameUtils.FindDeepChild(PlayRecordPanel, "SlimeLabel").GetComponent<Text>().text = NBidi.NBidi.LogicalToVisual(displayLabel);
        RecCamera.gameObject.SetActive(true);
        // A fresh queue per render, so the share preview cycles only this recording's frames.
        shareImages = new Queue<Texture2D>();
        SetProgressBar(0);
        RecordPanel.SetActive(true);
        yield return null;
        Texture2D tx = null, firstTx = null;

        var ut = UnityTimer.Start();
        for (int i = 0; i < MAX_RENDER_FRAMES; i++) {
            for (int index = 0; index < RecordFrames.childCount; index++) {
                // One child of RecordFrames is active per frame, cycling by index: with 4
                // children, frames use 0, 1, 2, 3, 0 and so on.
                RecordFrames.GetChild(index).gameObject.SetActive(index == i % RecordFrames.childCount);
            }
            // Captures are dequeued and re-enqueued, so with fewer than 20 they repeat in order: 8
            // captures fill frames 0..19 as capture i % 8.
            if (captureFrames.Count > 0) {
                var capture = captureFrames.Dequeue();
                if (capture.fingers.Count > 0) {
                    // The poke marker sits at the first touch, clamped inside the record border
                    // corners; with no touch, the idle finger image shows.
                    RecordFingerPoke.transform.position = new Vector3(
                        Mathf.Clamp(capture.fingers[0].x, RecordBorderBL.position.x, RecordBorderTR.position.x),
                        Mathf.Clamp(capture.fingers[0].y, RecordBorderBL.position.y, RecordBorderTR.position.y)
                    );
                }
                RecordFinger.gameObject.SetActive(capture.fingers.Count == 0);
                RecordFingerPoke.gameObject.SetActive(!(capture.fingers.Count == 0));
                ScreenCap.texture = capture.tx;
                captureFrames.Enqueue(capture);
            }
            // Each framed image is rendered at 480x480 from the Cutout layer, around the 400x400
            // capture it shows.
            tx = GameUtils.RenderToTexture(RecCamera, 480, 480, slimeRecordRenderLayers);
            if (firstTx == null) {
                firstTx = tx;
            }
            ut.InitDuration();
            shareImages.Enqueue(tx);
            framesCaptured = 0;
        }

        for (int y = 0; y < ymax; y++) {
            for (int x = 0; x < xmax; x++) {
                int id = vi(x, y);
                newPos[id] = prevPos[id];
            }
        }

        var encoder = new GifEncoderThreaded(0, 100);
        encoder.SetDelay(GIF_FRAME_DELAY_MS);
        InitShare("share.gif", "Share");
        Debug.Log("Saving gif to: " + GetShareImagePath());
        encoder.Start(GetShareImagePath());

        foreach (Texture2D image in shareImages) {
            var frame = new GifFrame() {
                Width = image.width,
                Height = image.height,
                Data = image.GetPixels32(),
            };
            encoder.AddFrame(frame);
        }
        encoder.RenderFramesAsync();
        // At least 15% is shown while encoding runs, with one frame yielded between polls.
        do {
            SetProgressBar(Mathf.Max(0.15f, encoder.Progress));
            yield return null;
        } while (!encoder.IsDone);
        // Finish runs only after IsDone; then the record camera turns off and the share panel
        // replaces the wait panel.
        encoder.Finish();
        RecCamera.gameObject.SetActive(false);
        ShareImage.GetComponent<RawImage>().texture = firstTx;
        canvas.gameObject.SetActive(true);
        Resources.UnloadUnusedAssets();
        WaitPanel.SetActive(false);
        SharePanel.SetActive(true);
        RecordPanel.SetActive(false);
        Debug.Log(">>>> Total: " + ut.Total);
    }

    /// <summary>
    /// Reloads the current slime's settings by name; a blank name does nothing.
    /// </summary>
    public void OnLoad() {
        if (slimeName.Trim() == string.Empty) {
            return;
        }
        SlimeStorage.Load(slimeName, this);
    }

    /// <summary>
    /// With isAdOk the slime is unlocked without payment and the awarded panel shows it; otherwise
    /// an error notification appears.
    /// </summary>
    void AwardSlime(SlimeUIElement slime, bool isAdOk) {
        if (isAdOk) {
            BuySlime(slime, 0);
            GameUtils.FindDeepChild(SlimeAwardedPanel, "AvailableImage").GetComponent<RawImage>().texture = slime.texture;
            SlimeAwardedPanel.SetActive(true);
        } else {
            ShowNotification("Error: Video Unavailable");
        }
    }

    /// <summary>
    /// Reports only network connectivity from the plugin.
    /// </summary>
    bool IsAwardedVideoReady() {
        return UnityEngine.PlugIn.Utils.isNetworkConnected();
    }

    /// <summary>
    /// Shows the price and progress toward it (500 of 2000 credits fills 0.25), and wires the award
    /// button to this slime when the network check passes. LeftControl in the editor switches
    /// straight to the slime.
    /// </summary>
    public void OnLockedSlimeClick(SlimeUIElement slime) {
        if (IsEditorKey(KeyCode.LeftControl)) {
            OnChangeSlime(slime);
            return;
        }
        GameUtils.FindDeepChild(SlimeLockedPanel, "PriceText").GetComponent<Text>().text = FormatCredit(slime.cost);
        GameUtils.FindDeepChild(SlimeLockedPanel, "CreditSlider").GetComponent<Slider>().value = Mathf.Clamp01(credits / (float)slime.cost);
        SlimeLockedPanel.SetActive(true);

        var awardButton = GameUtils.FindDeepChild(SlimeLockedPanel, "AwardButton").GetComponent<Button>();
        // Listeners are cleared first, so reopening the panel does not stack handlers for earlier
        // slimes.
        awardButton.onClick.RemoveAllListeners();
        if (IsAwardedVideoReady()) {
            awardButton.onClick.AddListener(() => { OnAwardedVideoBuyClick(slime); });
            awardButton.gameObject.SetActive(true);
        } else {
            awardButton.gameObject.SetActive(false);
        }
    }

    public void OnTrainSlimeAvailableClick() {
        OnAvailableSlimeClick(trainSlime);
    }

    /// <summary>
    /// Shows the affordable slime with its price and rewires the buy button to it; LeftControl in
    /// the editor switches straight to it.
    /// </summary>
    public void OnAvailableSlimeClick(SlimeUIElement slime) {
        if (IsEditorKey(KeyCode.LeftControl)) {
            OnChangeSlime(slime);
            return;
        }
        GameUtils.FindDeepChild(SlimeAvailablePanel, "AvailableImage").GetComponent<RawImage>().texture = slime.texture;
        GameUtils.FindDeepChild(SlimeAvailablePanel, "PriceText").GetComponent<Text>().text = FormatCredit(slime.cost);
        SlimeAvailablePanel.SetActive(true);

        var buyButton = GameUtils.FindDeepChild(SlimeAvailablePanel, "BuyButton").GetComponent<Button>();
        buyButton.onClick.RemoveAllListeners();
        buyButton.onClick.AddListener(() => { OnBuySlime(slime); });
    }

    /// <summary>
    /// Shows the delete confirmation for this slime and rewires the yes button to it.
    /// </summary>
    public void OnDeleteSlimeClick(SlimeUIElement slime) {
        GameUtils.FindDeepChild(SlimeDeletePanel, "DeleteImage").GetComponent<RawImage>().texture = slime.texture;
        SlimeDeletePanel.SetActive(true);
        var yesButton = GameUtils.FindDeepChild(SlimeDeletePanel, "YesButton").GetComponent<Button>();
        yesButton.onClick.RemoveAllListeners();
        yesButton.onClick.AddListener(() => { OnDeleteOk(slime); });
    }

    /// <summary>
    /// Deletes the user slime's icon and file and rebuilds the list.
    /// </summary>
    public void OnDeleteOk(SlimeUIElement slime) {
        File.Delete(SlimeStorage.GetPersistentIconFname(slime.name));
        File.Delete(SlimeStorage.GetPersistentFname(slime.name));
        SlimeDeletePanel.SetActive(false);
        // The saved choice resets to the default, so a later load does not look for the deleted
        // slime.
        PlayerPrefs.SetString("slimeName", DEFAULT_SLIME_NAME);
        CreateSlimeList();
    }

    public void OnTrainBuySlime() {
        OnBuySlime(trainSlime);
    }

    /// <summary>
    /// Ignores slimes the balance does not cover; BuySlime then deducts the cost through a negative
    /// AddCredits.
    /// </summary>
    public void OnBuySlime(SlimeUIElement slime) {
        if (!slime.IsAvailable(credits)) {
            return;
        }
        slime.Purchase();
        BuySlime(slime, -slime.cost);
    }

    /// <summary>
    /// A payment of 0 (an awarded slime) leaves credits unchanged. The selection view is refreshed
    /// so button states follow the new balance.
    /// </summary>
    void BuySlime(SlimeUIElement slime, int payment) {
        slime.Purchase();
        if (payment != 0) {
            AddCredits(payment);
        }

        OnShowSlimeSelection();
        SlimeAvailablePanel.SetActive(false);
        SlimeLockedPanel.SetActive(false);

        var eventData = new Dictionary<string, object>() {
            { "slime", slime.name },
            { "cost", slime.cost },
            { "credits", credits }
        };
        AnalyticsEvent("BuySlime", eventData);
    }

    /// <summary>
    /// With a network connection, shows the plugin's purchase view and awards the slime.
    /// </summary>
    public void OnAwardedVideoBuyClick(SlimeUIElement slime) {
        if (UnityEngine.PlugIn.Utils.isNetworkConnected()) {
            UnityEngine.PlugIn.Utils.PurchaseShow();
            AwardSlime(slime, true);
        }
    }

    /// <summary>
    /// Finds the list element by name. An unknown name logs an error and falls back to the default
    /// slime; a missing default throws ArgumentException.
    /// </summary>
    SlimeUIElement SlimeNameToElement(string slimeName) {
        foreach (var elem in slimeListElems) {
            if (elem.name == slimeName) {
                return elem;
            }
        }

        if (slimeName != DEFAULT_SLIME_NAME) {
            Debug.LogError("Unable to change slime: " + slimeName);
            return SlimeNameToElement(DEFAULT_SLIME_NAME);
        }
        throw new ArgumentException("Unable to load default slime: _default");
    }
    public void OnChangeSlime(string slimeName) {
        var selectedSlime = SlimeNameToElement(slimeName);
        OnChangeSlime(selectedSlime);
    }

    /// <summary>
    /// Hides the main UI and changes slime, showing a video ad first when the ad gap has passed and
    /// the change counter is 5. When ads are not allowed or not ready, the counter is not advanced,
    /// so the ad is offered again next time.
    /// </summary>
    public void OnBeforeChangeSlime(SlimeUIElement slime) {
        DisableMainUI();
        Action thenRun = () => OnChangeSlime(slime);

        if (!IsAdAllowed()) {
            thenRun();
            return;
        }

        if (PlayerPrefs.GetInt("AdChangeCounter", 0) == 5) {
            if (Advertisement.IsReady("video")) {
                DisableSlimeGraphics();
                var eventData = new Dictionary<string, object>() {
                        { "counterMax", AD_CHANGE_COUNTER_MAX }
                    };
                AnalyticsEvent("AdChange", eventData);
                ShowAdThenRun("video", thenRun);
            } else {
                var eventData = new Dictionary<string, object>() {
                        { "counterMax", AD_CHANGE_COUNTER_MAX }
                    };
                AnalyticsEvent("AdNotReady", eventData);
                thenRun();
                return;
            }
        } else {
            thenRun();
        }

        // Reached only after a change without an ad or after an ad starts: 5 wraps to 0 after the
        // ad, so the sixth change after it is the next candidate.
        PlayerPrefs.SetInt("AdChangeCounter", (PlayerPrefs.GetInt("AdChangeCounter", 0) + 1) % AD_CHANGE_COUNTER_MAX);
    }
    /// <summary>
    /// Loads the slime, saves it as the chosen one, logs ChangeSlime with counts of paid purchased
    /// and user slimes, and returns to play mode.
    /// </summary>
    public void OnChangeSlime(SlimeUIElement slime) {
        EnableSlimeGraphics();
        Bowl.SetActive(false);
        ChangeSlime(slime.name);
        PlayerPrefs.SetString("slimeName", slime.name);
        slime.Use();
        // Generated user slime names, prefixed __user_, are reported as user.
        string category = slimeName.StartsWith("__user_") ? "user" : slimeName;
        int purchasedSlimes = 0, userSlimes = 0;
        foreach (var elem in slimeListElems) {
            if (elem.name.StartsWith("__user_")) {
                userSlimes++;
            } else {
                if (elem.cost > 0 && elem.IsPurchased) {
                    purchasedSlimes++;
                }
            }
        }
        var eventData = new Dictionary<string, object>() {
                {  "slime", category },
                {  "FPS",  GetRoundedFPS() },
                {  "purchased", purchasedSlimes },
                {  "user", userSlimes },
            };
        AnalyticsEvent("ChangeSlime", eventData);
        InitPlayMode();
    }

    /// <summary>
    /// Restores the play layout: panels, slime at the origin with unit scale, original camera size
    /// and 30 fps. It then starts the play timer.
    /// </summary>
    void InitPlayMode() {
        PlayPanel.SetActive(true);
        SlimeSelectPanel.SetActive(false);
        SharePanel.SetActive(false);
        InfoPanel.SetActive(isCurrencyActive);
        transform.position = Vector3.zero;
        transform.localScale = Vector3.one;
        MainCamera.orthographicSize = initialCameraSize;
        Application.targetFrameRate = 30;
        appState = AppState.Play;

        appTimer.Start(TimerSection.playTime);
    }

    /// <summary>
    /// Buckets: above 25 is 30, above 20 is 20, below 10 is 5, otherwise 15. So 22 fps reports 20
    /// and 12 reports 15.
    /// </summary>
    int GetRoundedFPS() {
        var fps = 1f / avgFrameDuration;
        if (fps > 25f) {
            return 30;
        }
        if (fps > 20f) {
            return 20;
        }
        if (fps < 10f) {
            return 5;
        }
        return 15;
    }

    /// <summary>
    /// The label is the part after the first @ in the slime name, stored as Base64. A / in it
    /// selects the plain decoder, otherwise the variant without slashes; undecodable text, or no @,
    /// gives an empty label.
    /// </summary>
    public static string GetSlimeLabel(string slimename) {
        if (slimename.Contains("@")) {
            var labelInfo = slimename.Split('@')[1];
            try {
                // string base64 can have '/', can't use it in file name
                if (labelInfo.Contains("/")) {
                    return GameUtils.Base64Decode(labelInfo);
                } else {
                    return GameUtils.Base64NoSlashDecode(labelInfo);
                }
            } catch (FormatException) {
                Debug.LogWarning("Invalid label format: " + labelInfo);
            }
        }
        return string.Empty;
    }
    /// <summary>
    /// Loads the named slime's settings through SlimeStorage, then replaces instanceGuid, which
    /// stops any child creation still running for the previous slime.
    /// </summary>
    public void ChangeSlime(string slimename) {
        slimeName = slimename;
        SlimeStorage.Load(slimename, this);

        instanceGuid = Guid.NewGuid();

        displayLabel = GetSlimeLabel(slimename);

        audioSlimeStart.Play();
    }

    /// <summary>
    /// Editor input handler: sets the name OnSave and OnLoad use.
    /// </summary>
    public void OnFilenameInputEndEdit(string text) {
        Debug.Log("fname = " + text);
        slimeName = text;
    }
    /// <summary>
    /// Sets the file that share handlers use, in the persistent data folder, and the analytics
    /// event name RecordShareHandler reports with.
    /// </summary>
    void InitShare(string imageFname, string analyticsEventName) {
        shareImagePath = Path.Combine(Application.persistentDataPath, imageFname);
        shareAnalyticsName = analyticsEventName;
    }
    string GetShareImagePath() {
        return shareImagePath;
    }
    void DisableSlimeGraphics() {
        GetComponent<Renderer>().enabled = false;
        SlimeChildren.SetActive(false);
    }
    public void EnableSlimeGraphics() {
        GetComponent<Renderer>().enabled = true;
        SlimeChildren.SetActive(true);
    }

    /// <summary>
    /// Switches to the selection view at 60 fps, with slime graphics off and price states
    /// refreshed. It offers the rating dialog after more than 180 seconds of play, when the player
    /// has never rated and the first run is over a day old.
    /// </summary>
    public void OnShowSlimeSelection() {
        PlayerPrefs.Save();
        if (isCurrencyActive) {
            InfoPanelAnim.SetBool("IsActive", false);
        }
        foreach (var elem in slimeListElems) {
            elem.SetDisplay(credits);
        }
        DisableSlimeGraphics();
        Application.targetFrameRate = 60;
        if ((slimeMoveTime > 180 && PlayerPrefs.GetInt("Rating", 0) == 0 && GameUtils.StrToDate(PlayerPrefs.GetString("FirstRunTime")) < DateTime.UtcNow.AddDays(-1)) ||
                IsEditorKey(KeyCode.LeftShift)) {
            slimeMoveTime = 0;
            OpenRatingDialog();
        }
        appState = AppState.Select;
        SlimeSelectPanel.SetActive(true);
        InfoPanel.SetActive(isCurrencyActive);

        appTimer.Start(TimerSection.selectTime);
    }

    /// <summary>
    /// Opens the rating panel on the star step with no stars and the done button disabled.
    /// </summary>
    void OpenRatingDialog() {
        GameUtils.FindDeepChild(RatePanel, "RateThanksPanel").SetActive(false);
        GameUtils.FindDeepChild(RatePanel, "RateFeedbackPanel").SetActive(false);
        GameUtils.FindDeepChild(RatePanel, "RateStarPanel").SetActive(true);

        SetRateResult(0);
        SetRateDoneActivation(false);
        RatePanel.SetActive(true);
    }

    public void OnRate(int rate) {
        SetRateResult(rate);
        SetRateDoneActivation(true);
    }

    /// <summary>
    /// Colours the first rate stars with the first star's highlighted colour and the rest with its
    /// disabled colour: rate 3 lights stars 0 to 2.
    /// </summary>
    void SetRateResult(int rate) {
        var starParent = GameUtils.FindDeepChild(RatePanel, "RateStars").transform;
        var highlightedColorButton = starParent.GetChild(0).GetComponent<Button>();
        for (int i = 0; i < starParent.childCount; i++) {
            var button = starParent.GetChild(i).GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = i < rate ? highlightedColorButton.colors.highlightedColor : highlightedColorButton.colors.disabledColor;
            button.colors = colors;
        }
        rateResult = rate;
    }

    /// <summary>
    /// Disables or enables the done button and dims its text to 30% opacity while disabled.
    /// </summary>
    void SetRateDoneActivation(bool isActive) {
        var button = GameUtils.FindDeepChild(RatePanel, "RateDoneButton").GetComponent<Button>();
        button.interactable = isActive;
        var text = button.GetComponentInChildren<Text>();
        text.color = new Color(text.color.r, text.color.g, text.color.b, isActive ? 1 : 0.3f);
    }

    /// <summary>
    /// Sends the feedback only when the trimmed text is not empty, then shows thanks.
    /// </summary>
    public void OnRateFeedback() {
        var input = GameUtils.FindDeepChild(RatePanel, "FeedbackInput").GetComponent<InputField>();
        if (!string.IsNullOrEmpty(input.text.Trim())) {
            var eventData = new Dictionary<string, object>() {
                { "slime", slimeName },
                { "rate", rateResult },
                { "feedback", input.text },
                { "FPS",  GetRoundedFPS() },
            };
            AnalyticsEvent("Feedback", eventData);
        }
        GameUtils.FindDeepChild(RatePanel, "RateFeedbackPanel").SetActive(false);
        GameUtils.FindDeepChild(RatePanel, "RateThanksPanel").SetActive(true);
    }
    /// <summary>
    /// Storing a non-zero Rating stops OnShowSlimeSelection from offering the dialog again.
    /// </summary>
    public void OnRateDone() {
        PlayerPrefs.SetInt("Rating", rateResult);
        var eventData = new Dictionary<string, object>() {
                { "slime", slimeName },
                { "rate", rateResult },
                { "FPS",  GetRoundedFPS() },
            };
        AnalyticsEvent("Rate", eventData);

        GameUtils.FindDeepChild(RatePanel, "RateStarPanel").SetActive(false);
        StartCoroutine(DelayFinishRating(rateResult));
    }

    /// <summary>
    /// 4 or 5 stars open the store rating page and wait 2 seconds before thanks; 1 or 2 ask for
    /// feedback; 3 thanks at once.
    /// </summary>
    IEnumerator DelayFinishRating(int rate) {
        if (rate >= 4) {
            NativeShare.RateApp("YOUR_APP_STORE_ID", "com.ixtetec.slime");
            yield return new WaitForSeconds(2f);
        }
        if (rate <= 2) {
            GameUtils.FindDeepChild(RatePanel, "RateFeedbackPanel").SetActive(true);
        } else {
            GameUtils.FindDeepChild(RatePanel, "RateThanksPanel").SetActive(true);
        }
    }

    /// <summary>
    /// Scrolls the grid so the category header reaches the top. The animation takes half the scroll
    /// distance over the grid height, so 600 over 2400 gives 0.125 seconds; a ratio above 1 is
    /// treated as a bad layout and aborted.
    /// </summary>
    public void OnChangeCategory(string category) {
        if (!categories.ContainsKey(category.ToLower())) {
            Debug.LogWarning("Unable to locate category: " + category);
            return;
        }
        var selectCat = categories[category.ToLower()];
        var destRect = selectCat.GetComponent<RectTransform>();
        var gridRect = SlimeGrid.GetComponent<RectTransform>();
        // the upper bounds of the grid view = height + padding
        float bottomPadding = -gridRect.GetComponent<VerticalLayoutGroup>().padding.bottom;
        var destPos = bottomPadding - destRect.localPosition.y;

        var destScroll = GameUtils.SetV2xy(gridRect.anchoredPosition, null, destPos);
        float passedDist = Mathf.Abs(gridRect.anchoredPosition.y - destPos);
        float duration = passedDist / gridRect.rect.height;
        if (duration > 1) {
            Debug.LogWarning("Invalid scroll dimensions. height=" + gridRect.rect.height);
            return;
        }
        // stop previous velocity
        gridRect.parent.GetComponent<ScrollRect>().velocity = Vector2.zero;
        StartCoroutine(MoveRectTransformToAnchoredPos(gridRect, destScroll, Mathf.Min(1, 0.5f * duration)));
    }

    /// <summary>
    /// Linear move. The final assignment lands exactly on the target, and a zero duration just
    /// snaps.
    /// </summary>
    IEnumerator MoveRectTransformToAnchoredPos(RectTransform rtrans, Vector2 to, float duration) {
        Vector2 startPos = rtrans.anchoredPosition;
        var startTime = Time.time;

        while (Time.time < startTime + duration) {
            rtrans.anchoredPosition = Vector2.Lerp(startPos, to, (Time.time - startTime) / duration);
            yield return null;
        }
        rtrans.anchoredPosition = to;
    }

    public void OnShareClose() {
        InitPlayMode();
    }

    /// <summary>
    /// Sends the current share file through the native share sheet, or straight to Messenger, then
    /// reports the share. In the editor only a debug report is sent.
    /// </summary>
    public void OnShareRecording(string shareType) {
        lastShareButtonClicked = shareType;
        if (Application.isEditor) {
            Debug.Log("Sending a debug share message...");
            RecordShareHandler("EditorDebug");
            return;
        }

        string subject = string.Empty, chooserTitle = string.Empty;
        string shareText = "Wow! I Made this slime with the Super Slime Simulator app 🎁. Check it out here: http://ixtetec.com/slime";

        if (Application.platform == RuntimePlatform.IPhonePlayer && (shareType == "WhatsApp" || shareType == "Instagram")) {
            // app shares share link using extra data in the app rather than a generic app link
            shareText = string.Empty;
        }

        var fullFileName = GetShareImagePath();

        if (shareType == "FBMessenger") {
            NativeShare.ShareFBMessenger(GetShareImagePath());
        } else {
            // gameObject and the handler name are passed so the native side can report back
            // through RecordShareHandler.
            NativeShare.Share(shareText, subject, fullFileName, chooserTitle, gameObject, "RecordShareHandler");
        }
        // A report is also sent right away, tagged AndroidGuess plus the share type.
        RecordShareHandler("AndroidGuess." + shareType);
    }

    /// <summary>
    /// Messages starting with Cancel: are ignored. Others count as shares, and those not ending in
    /// savetocameraroll or savetodevice also count as external shares and get an extra Ex event.
    /// </summary>
    void RecordShareHandler(string message) {
        Debug.Log("Record share finished: " + message);
        if (message.StartsWith("Cancel:")) {
            return;
        }
        PlayerPrefs.SetInt("ShareCount", PlayerPrefs.GetInt("ShareCount", 0) + 1);
        if (!message.ToLower().EndsWith("savetocameraroll") && !message.ToLower().EndsWith("savetodevice")) {
            PlayerPrefs.SetInt("ShareExCount", PlayerPrefs.GetInt("ShareExCount", 0) + 1);
        }
        var eventData = new Dictionary<string, object>() {
            { "slime", slimeName },
            { "ShareButtonType", lastShareButtonClicked },
            { "shareTarget", message },
            { "shareCount", PlayerPrefs.GetInt("ShareCount", 0) },
            { "shareExCount", PlayerPrefs.GetInt("ShareExCount", 0) },
        };
        AnalyticsEvent(shareAnalyticsName, eventData);
        if (!message.ToLower().EndsWith("savetocameraroll") && !message.ToLower().EndsWith("savetodevice")) {
            AnalyticsEvent(shareAnalyticsName + "Ex", eventData);
        }
    }

    /// <summary>
    /// Logs the result. A failed ad pushes nextAllowedAwardTime 90 seconds ahead and runs the error
    /// action, or the OK action when none is given, so the flow continues either way.
    /// </summary>
    void HandleAdResult(string placementId, ShowResult result, Action actionOk, Action actionError) {
        var eventData = new Dictionary<string, object>() {
                { "result", result.ToString() },
                { "placement", placementId }
            };
        AnalyticsEvent("AdDone", eventData);
        if (result == ShowResult.Failed) {
            nextAllowedAwardTime = Time.time + AD_DELAY_MINUTES * 60;
            if (actionError == null) {
                actionError = actionOk;
            }
            actionError();
        } else {
            actionOk();
        }
    }
    /// <summary>
    /// Shows the ad with a callback into HandleAdResult.
    /// </summary>
    void ShowAdThenRun(string placementId, Action actionOk, Action actionError = null) {
        var options = new ShowOptions();

        options.resultCallback = (res) => {
            HandleAdResult(placementId, res, actionOk, actionError);
        };
        Advertisement.Show(placementId, options);
        // lastAdTime is set when the ad starts, not when it ends.
        lastAdTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Requires 90 seconds between ads on devices and 6 seconds in the editor.
    /// </summary>
    bool IsAdAllowed() {
        if (Application.isEditor) {
            return (DateTime.UtcNow - lastAdTime).TotalMinutes >= AD_DELAY_MINUTES / 15f;
        }
        return (DateTime.UtcNow - lastAdTime).TotalMinutes >= AD_DELAY_MINUTES;
    }
    /// <summary>
    /// Enters create mode, showing a video ad first when ads are allowed and the counter is 2. The
    /// counter advances modulo 3 unless the ad was due but not ready.
    /// </summary>
    public void OnCreateStart() {
        DisableMainUI();
        Action thenRun = () => OnCreateAfterAd();
        if (IsAdAllowed() && PlayerPrefs.GetInt("AdCreateCounter", 0) == AD_CREATE_COUNTER_MAX - 1) {
            if (Advertisement.IsReady("video")) {
                DisableSlimeGraphics();
                var eventData = new Dictionary<string, object>() {
                        { "counterMax", AD_CREATE_COUNTER_MAX }
                    };
                AnalyticsEvent("AdCreate", eventData);
                ShowAdThenRun("video", thenRun);
            } else {
                var eventData = new Dictionary<string, object>() {
                        { "counterMax", AD_CREATE_COUNTER_MAX }
                    };
                AnalyticsEvent("AdNotReady", eventData);
                thenRun();
                return;
            }
        } else {
            thenRun();
        }

        PlayerPrefs.SetInt("AdCreateCounter", (PlayerPrefs.GetInt("AdCreateCounter", 0) + 1) % AD_CREATE_COUNTER_MAX);
    }

    /// <summary>
    /// Resets the create choices and loads the default slime in the bowl. It opens the proto step
    /// and starts the create timer.
    /// </summary>
    void OnCreateAfterAd() {
        DisableMainUI();
        isCreateActive = true;
        displayLabel = string.Empty;
        createProto = string.Empty;
        createColor = -1;
        createChild = string.Empty;
        CreatePanel.SetActive(true);

        Bowl.SetActive(true);
        EnableSlimeGraphics();
        ChangeSlime(DEFAULT_SLIME_NAME);
        Application.targetFrameRate = 30;

        GameUtils.FindDeepChild(CreatePanel, "CreateProtoPanel").SetActive(true);
        GameUtils.FindDeepChild(CreatePanel, "CreateColorPanel").SetActive(false);
        GameUtils.FindDeepChild(CreatePanel, "CreateChildrenPanel").SetActive(false);
        GameUtils.FindDeepChild(CreatePanel, "CreateLabelPanel").SetActive(false);
        GameUtils.FindDeepChild(CreateLabelPanel, "CreateLabelOkButton").SetActive(false);
        GameUtils.FindDeepChild(CreateLabelPanel, "CreateLabelSkipButton").SetActive(true);

        GameUtils.FindDeepChild(CreatePanel, "CreateDonePanel").SetActive(false);
        GameUtils.FindDeepChild(CreatePanel, "CreateSharePanel").SetActive(false);


        GameUtils.FindDeepChild(CreatePanel, "LabelInput").GetComponent<InputField>().text = string.Empty;
        GameUtils.FindDeepChild(CreatePanel, "DisplayText").GetComponent<Text>().text = string.Empty;
        InitCreateStirPanel(false);
        // In create mode the slime sits at z 40 with the camera zoomed out 2x; InitPlayMode undoes
        // both.
        transform.position = new Vector3(0, 0, 40);
        MainCamera.orthographicSize = initialCameraSize * 2;

        var eventData = new Dictionary<string, object>() {
            { "credits", credits }
        };
        AnalyticsEvent("CreateStart", eventData);
        // Stage names feed the CreateCancel event.
        createState = "ProtoSelect";
        appTimer.Start(TimerSection.createTime);
    }

    public void DisableMainUI() {
        FunAreaPanel.SetActive(false);
        OnboardPanel.SetActive(false);
        PlayPanel.SetActive(false);
        InfoPanel.SetActive(false);
        SlimeSelectPanel.SetActive(false);
    }

    public void OnCreateProtoTimer1Days(string sname) {
        OnCreateProtoTimer(sname, 1);
    }
    public void OnCreateProtoTimer2Days(string sname) {
        OnCreateProtoTimer(sname, 2);
    }
    public void OnCreateProtoTimer3Days(string sname) {
        OnCreateProtoTimer(sname, 3);
    }

    /// <summary>
    /// Starts the proto only when its lock has expired; otherwise SetUnavailableElement shows the
    /// locked panel.
    /// </summary>
    void OnCreateProtoTimer(string sname, int lockdays) {
        // SetUnavailableElement also returns true for unknown elements, so the proto still starts.
        if (SetUnavailableElement(sname, "proto", lockdays)) {
            OnCreateProto(sname);
        }
    }

    public void OnCreateProto(string slimename) {
        CreateProto(slimename, true);
    }

    public void OnCreateProtoNoOverride(string slimename) {
        CreateProto(slimename, false);
    }

    /// <summary>
    /// Records which override mode applies to the later children step and starts the proto pour and
    /// stir.
    /// </summary>
    void CreateProto(string slimename, bool allowChildOverride) {
        allowCreateChildOverride = allowChildOverride;
        createState = "ProtoStir";
        StartCoroutine(CreateProtoWithAnimation(slimename, 10f));
    }

    void OnCreateGreenscreen() {
        // The green screen explanation shows only until the GreenScreen key is set, which
        // OnGreenscreenLoad does.
        if (PlayerPrefs.GetInt("GreenScreen", 0) == 0) {
            GreenScreenOnboardPanel.SetActive(true);
        } else {
            OnGreenscreenLoad();
        }
    }

    public void OnGreenscreenLoad() {
        PlayerPrefs.SetInt("GreenScreen", 1);
        createState = "GreenSelect";
        GreenScreenOnboardPanel.SetActive(false);
        // Mobile platforms use the native gallery; other platforms use a file dialog.
        if (Application.isMobilePlatform) {
            LoadMobileImage(false);
        } else {
            LoadDebugImage(false);
        }
    }
    public void OnGreenscreenCancel() {
        GreenScreenOnboardPanel.SetActive(false);
        OnCreateStart();
    }

    /// <summary>
    /// File dialog, then a WWW load. A cancelled dialog, a failed load or a result without a
    /// texture cancels create mode through SetGreenscreen(null).
    /// </summary>
    void LoadDebugImage(bool isVideo) {
        string filePath = DebugFileDialog.OpenDialog(isVideo ? DebugFileDialog.OpenDialogType.Video : DebugFileDialog.OpenDialogType.Image);
        if (filePath == string.Empty) {
            SetGreenscreen(null);
            return;
        }

        var www = new WWW("file://" + filePath);
        WWWUtil.Wait(www,
            (w, www_ok) => {
                Debug.Log("Finished loading: " + w.url + ", size=" + w.bytesDownloaded + ", ok=" + www_ok);
                if (www_ok) {
                    if (w.texture != null) {
                        SetGreenscreen(www.texture);
                    } else {
                        SetGreenscreen(null);
                    }
                } else {
                    SetGreenscreen(null);
                }

            }
        );
    }

    /// <summary>
    /// Opens the native gallery and applies a picked image; without a gallery controller nothing
    /// happens.
    /// </summary>
    void LoadMobileImage(bool isVideo) {
        var nativeGalleryController = NativeGalleryController.instance;
        if (nativeGalleryController == null) {
            return;
        }

        nativeGalleryController.isVideoAllowed = isVideo;

        NativeGalleryController.OpenGallery((tex, videoWWW, orientation) => {
            if (tex != null) {
                SetGreenscreen(tex);
            }
        });
    }

    /// <summary>
    /// Crops and scales the chosen image to the slime texture's size and blends it 50/50 with the
    /// slime's pixels. Red (1,0,0) over blue gives (0.5,0,0.5); the result becomes the texture and
    /// the children step opens. Null cancels create mode.
    /// </summary>
    void SetGreenscreen(Texture2D texture) {
        if (texture == null) {
            OnCreateCancel();
            return;
        }
        var myRenderer = GetComponent<MeshRenderer>();
        // The image must match the main texture size, because the loop indexes defaultHSVs and
        // reusablePixels with the same pixel index.
        texture = TextureScaler.CropAndScale(texture, myRenderer.material.mainTexture.width, myRenderer.material.mainTexture.height);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.name = "__user";
        var pixels = texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++) {
            float hue, saturation, value;
            Color.RGBToHSV(pixels[i], out hue, out saturation, out value);
            hue = (defaultHSVs[i][0] - defaultTextureHue + hue) % 1;
            pixels[i] = (reusablePixels[i] + pixels[i]) / 2;
        }

        texture.SetPixels(pixels);
        texture.Apply();
        myRenderer.material.mainTexture = texture;

        GameUtils.FindDeepChild(CreatePanel, "CreateChildrenPanel").SetActive(true);
    }

    public void OnCreateColor(Image imageColor) {
        float hue, saturation, value;
        Color.RGBToHSV(imageColor.color, out hue, out saturation, out value);
        // Only the hue is kept for analytics; the full colour goes to the animation.
        createColor = hue;
        createState = "ColorStir";
        StartCoroutine(CreateColorWithAnimation(imageColor.color, 10f));
    }

    public void ChangeSlimeColor(Color col) {
        // Keeping overrideTextureHue on stops the editor sync in Update from restoring the default
        // hue.
        overrideTextureHue = true;
        textureOverrideColor = col;
        ChangeTextureHueSaturation(textureOverrideColor);
    }

    public void OnCreateChildrenTimer1Days(string childname) {
        OnCreateChildrenTimer(childname, 1);
    }
    public void OnCreateChildrenTimer2Days(string childname) {
        OnCreateChildrenTimer(childname, 2);
    }
    public void OnCreateChildrenTimer3Days(string childname) {
        OnCreateChildrenTimer(childname, 3);
    }
    void OnCreateChildrenTimer(string childname, int lockdays) {
        if (SetUnavailableElement(childname, "child", lockdays)) {
            OnCreateChildren(childname, false);
        }
    }
    /// <summary>
    /// Key for the first-use flag: (proto, 1) gives NewProtoIsUsed01.
    /// </summary>
    private string GetNewIsUsedKey(string elemType, int lockDays) {
        string elemTypeCap = elemType.Substring(0, 1).ToUpper() + elemType.Substring(1);
        return "New" + elemTypeCap + "IsUsed" + lockDays.ToString("00");
    }
    /// <summary>
    /// Lock days are the single digit just before Day in the button name: a name ending 2Days gives
    /// 2.
    /// </summary>
    UnavailableElementData CreateUnavailableElementData(GameObject btn, string elemType) {
        int lockDays = Int32.Parse(btn.name.Substring(btn.name.IndexOf("Day") - 1, 1));
        var elementData = new UnavailableElementData();
        elementData.lockDays = lockDays;
        elementData.buttonObj = btn;
        elementData.elementType = elemType;
        return elementData;
    }
    /// <summary>
    /// Returns whether the element may be used: true once firstRunTime + lockdays has passed,
    /// logging ElementUnlock on first use; otherwise false, with the locked panel shown. An unknown
    /// element logs an error and is allowed.
    /// </summary>
    bool SetUnavailableElement(string elemName, string elemType, int lockdays) {
        CurrentUnavailableElement = null;
        foreach (var elem in UnavailableElements) {
            if (elem.elementType == elemType && elem.lockDays == lockdays) {
                CurrentUnavailableElement = elem;
                break;
            }
        }
        if (CurrentUnavailableElement == null) {
            Debug.LogError("Unable to find UnavailableElementData for: " + elemName + ": " + elemType + ", " + lockdays);
            return true;
        }

        var now = DateTime.UtcNow;
        // With lockdays 2 and firstRunTime one day ago, 86400 seconds remain, so the element is
        // locked.
        int secondsLeft = Mathf.Max(0, (int)((firstRunTime.AddDays(lockdays) - now).TotalSeconds));
        bool isAvailable = secondsLeft <= 0;

        if (isAvailable) {
            if (PlayerPrefs.GetInt(GetNewIsUsedKey(elemType, lockdays), 0) == 0) {
                var eventData = new Dictionary<string, object>() {
                        { "name", elemName },
                        { "lockDays", lockdays },
                        { "type", elemType },
                    };
                AnalyticsEvent("ElementUnlock", eventData);
                PlayerPrefs.SetInt(GetNewIsUsedKey(elemType, lockdays), 1);
            }
            return true;
        }
        AnalyticsEvent("ElementLock", new Dictionary<string, object>());
        ElementUnavailablePanel.SetActive(true);
        bool isProto = elemType == "proto";
        GameUtils.FindDeepChild(ElementUnavailablePanel, "ProtoText").SetActive(isProto);
        GameUtils.FindDeepChild(ElementUnavailablePanel, "ChildrenText").SetActive(!isProto);

        return false;
    }
    public void OnCreateChildren(string childname) {
        OnCreateChildren(childname, false);
    }
    public void OnCreateChildrenAutoColor(string childname) {
        OnCreateChildren(childname, true);
    }
    /// <summary>
    /// Children are spread over 300 creation steps.
    /// </summary>
    void OnCreateChildren(string childname, bool autoColor) {
        createState = "ChildrenStir";
        StartCoroutine(CreateChildObjectsWithAnimation(childname, 300, autoColor));
    }
    public void OnChangeLabelText(string label) {
        GameUtils.FindDeepChild(CreatePanel, "DisplayText").GetComponent<Text>().text = string.Empty;
        // With an empty label the skip button shows; with text, the OK button.
        GameUtils.FindDeepChild(CreateLabelPanel, "CreateLabelOkButton").SetActive(!string.IsNullOrEmpty(label.Trim()));
        GameUtils.FindDeepChild(CreateLabelPanel, "CreateLabelSkipButton").SetActive(string.IsNullOrEmpty(label.Trim()));
    }
    /// <summary>
    /// Stores the trimmed label and shows it in visual order via NBidi, so right-to-left text
    /// displays correctly.
    /// </summary>
    public void OnChangeCreateLabel(string label) {
        label = label.Trim();
        displayLabel = label;
        GameUtils.FindDeepChild(CreatePanel, "DisplayText").GetComponent<Text>().text = NBidi.NBidi.LogicalToVisual(label);
    }
    /// <summary>
    /// Puts the label on the done and record panels, renders a 640x640 share image of the framed
    /// slime, saves it as share.png and shows the done panel.
    /// </summary>
    public void OnCreateLabelComplete() {
        GameUtils.FindDeepChild(CreatePanel, "LabelText").GetComponent<Text>().text = NBidi.NBidi.LogicalToVisual(displayLabel.Trim());
        GameUtils.FindDeepChild(CreatePanel, "LabelBackground").SetActive(!string.IsNullOrEmpty(displayLabel.Trim()));

        GameUtils.FindDeepChild(CreateRecordPanel, "LabelText").GetComponent<Text>().text = NBidi.NBidi.LogicalToVisual(displayLabel.Trim());
        GameUtils.FindDeepChild(CreateRecordPanel, "LabelBackground").SetActive(!string.IsNullOrEmpty(displayLabel.Trim()));
        CreateRecordPanel.SetActive(true);
        PlayRecordPanel.SetActive(false);
        RecCamera.gameObject.SetActive(true);
        // The texture is created at the render size and passed in, so RenderToTexture draws into
        // it.
        Texture2D tx = new Texture2D(640, 640, TextureFormat.RGB24, false);
        GameUtils.RenderToTexture(RecCamera, 640, 640, slimeRecordRenderLayers, tx);
        RecCamera.gameObject.SetActive(false);
        GameUtils.FindDeepChild(CreatePanel, "CreateShareImage").GetComponent<RawImage>().texture = tx;

        InitShare("share.png", "ShareCreate");
        // For create shares, share.png becomes the share file and ShareCreate the event name.
        File.WriteAllBytes(GetShareImagePath(), tx.EncodeToPNG());
        Debug.Log("Share image saved to: " + GetShareImagePath());

        GameUtils.FindDeepChild(CreatePanel, "CreateLabelPanel").SetActive(false);
        GameUtils.FindDeepChild(CreatePanel, "CreateDonePanel").SetActive(true);
    }

    /// <summary>
    /// Marks every current touch as started over UI, so Update and LateUpdate ignore it; a finger
    /// held through the end of a stir step stops deforming the slime.
    /// </summary>
    public void DisableFingers() {
        foreach (var finger in LeanTouch.Fingers) {
            finger.StartedOverGui = true;
        }
    }
    /// <summary>
    /// Shows the stir panel with only the title child named titleObjName; an empty name hides all
    /// titles.
    /// </summary>
    void InitCreateStirPanel(bool isActive, string titleObjName = "") {
        var stirPanel = GameUtils.FindDeepChild(CreatePanel, "StirSlimePanel");
        stirPanel.SetActive(isActive);
        var titlesObj = GameUtils.FindDeepChild(stirPanel.transform, "Titles");
        foreach (Transform title in titlesObj) {
            title.gameObject.SetActive(title.name == titleObjName);
        }
    }

    /// <summary>
    /// Pours the proto in, then runs three stir parts of duration/3, each advancing only while a
    /// real finger moves. The finally block restores the overridden settings and moves on to colour
    /// selection or, for __greenscreen, to the image picker.
    /// </summary>
    IEnumerator CreateProtoWithAnimation(string slimename, float duration) {
        GameUtils.FindDeepChild(CreatePanel, "CreateProtoPanel").SetActive(false);
        yield return null;
        ChangeSlime(slimename);
        // Except for green screen, the proto gets a fixed hue with saturation lowered by 0.4
        // before colouring.
        if (slimename != "__greenscreen") {
            ChangeSlimeColor(ConvertSlimeTextureHSVToColor(0.63f, -0.4f, 0));
        }
        createProto = slimename;
        // Originals saved here are restored in the finally block.
        var rmcBackup = relativeMovementConstraint;
        var ifdsBackup = isFixedDuringSwipe;
        var psBackup = physicsSpeed;
        var rlBackup = refractionLevel;
        var audPitch = audioSlimeMove.pitch;
        var tfBackup = tightnessFactor;
        var startPitch = audioSlimeMove.pitch * 0.8f;
        var pos = Vector3.zero;
        try {
            StirSlider.value = 0;
            CreateStirExamplePanel.SetActive(true);
            audioSlimeMove.pitch = startPitch;
            var startPos = pos + new Vector3(0, 0, 6.5f);
            var PART_DURATION = duration / 3f;
            relativeMovementConstraint = 0.06f;
            isFixedDuringSwipe = false;
            physicsSpeed = 1.0f;
            refractionLevel = 1.2f;
            tightnessFactor = 1f;

            Vector3 partFill = Vector3.Lerp(startPos, pos, 0.75f);
            float d = 0;
            audioPour.Play();

            // Pour: over 2 seconds the slime moves from 6.5 above rest to 1.625 with square-root
            // easing, fast at first. At d 0.5 it is halfway, z about 4.06.
            while (d < 2f) {
                // Each loop breaks as soon as create mode is cancelled, falling through to
                // finally.
                if (!isCreateActive) break;
                d += Time.deltaTime;
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }

                transform.position = Vector3.Lerp(startPos, partFill, Mathf.Pow(d / 2f, 1f / 2));
                yield return null;
            }

            InitCreateStirPanel(true, "TextProto");
            float total = 0;
            d = 0;
            while (d < PART_DURATION) {
                if (!isCreateActive) break;
                // Time counts only while a real finger moves; LeftShift in the editor skips 5
                // seconds per frame.
                if (isFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                    CreateStirExamplePanel.SetActive(false);
                }
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }
                // The slider shows total stirring over the full duration, so each part fills a
                // third.
                StirSlider.value = total / duration;
                yield return null;
            }
            d = 0;
            while (d < PART_DURATION) {
                if (!isCreateActive) break;
                if (isFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                }
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }

                // Part two fades refraction from 1.2 back to the slime's own level and eases the
                // slime halfway down.
                refractionLevel = Mathf.Lerp(1.2f, rlBackup, d / PART_DURATION);
                transform.position = Vector3.Lerp(partFill, (pos + partFill) / 2f, GameUtils.EaseSigmoid(d / PART_DURATION));

                audioSlimeMove.pitch = Mathf.Lerp(startPitch, audPitch, d / PART_DURATION / 2f);
                StirSlider.value = total / duration;
                yield return null;
            }
            refractionLevel = rlBackup;
            d = 0;
            while (d < PART_DURATION) {
                if (!isCreateActive) break;
                if (isFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                }
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }
                // Part three eases speed from 1 to the slime's own (at least 0.38), returns
                // tightness, finishes the pitch change and settles the slime at rest.
                physicsSpeed = Mathf.Lerp(1.0f, Mathf.Max(psBackup, 0.38f), d / PART_DURATION);
                audioSlimeMove.pitch = Mathf.Lerp(startPitch, audPitch, 0.5f + d / PART_DURATION / 2f);
                tightnessFactor = Mathf.Lerp(1f, tfBackup, d / PART_DURATION);

                transform.position = Vector3.Lerp((pos + partFill) / 2f, pos, GameUtils.EaseSigmoid(d / PART_DURATION));

                StirSlider.value = total / duration;
                yield return null;
            }
        } finally {
            relativeMovementConstraint = rmcBackup;
            isFixedDuringSwipe = ifdsBackup;
            physicsSpeed = psBackup;
            refractionLevel = rlBackup;
            tightnessFactor = tfBackup;
            audioSlimeMove.pitch = audPitch;
            transform.position = pos;
            InitCreateStirPanel(false);
            DisableFingers();
            // Green screen goes on to the image picker only if create mode is still active.
            if (slimename != "__greenscreen") {
                createState = "ColorSelect";
                GameUtils.FindDeepChild(CreatePanel, "CreateColorPanel").SetActive(true);
            } else {
                if (isCreateActive) {
                    OnCreateGreenscreen();
                }
            }
        }
    }

    /// <summary>
    /// Drops a colour spot as an extra material layer and stirs it in. It shrinks the spot and
    /// fades it in, bakes the colour into the texture, then fades the layer out and removes it; the
    /// finally block restores settings and opens the children step.
    /// </summary>
    IEnumerator CreateColorWithAnimation(Color newColor, float duration) {
        var rmcBackup = relativeMovementConstraint;
        var psBackup = physicsSpeed;
        var ifdsBackup = isFixedDuringSwipe;
        try {
            StirSlider.value = 0;
            GameUtils.FindDeepChild(CreatePanel, "CreateColorPanel").SetActive(false);
            CreateStirExamplePanel.SetActive(true);

            Renderer rend = GetComponent<Renderer>();

            Material[] materials;
            // Only a single base material is supported; the added layer takes the last slot.
            if (rend.materials.Length > 1) {
                Debug.LogWarning("Expected material count is 1");
                // Leaving early still runs finally, which opens the children step.
                yield break;
            }
            materials = new Material[rend.materials.Length + 1];
            for (int i = 0; i < rend.materials.Length; i++) {
                materials[i] = rend.materials[i];
            }

            relativeMovementConstraint = 0.06f;
            isFixedDuringSwipe = false;
            physicsSpeed = Mathf.Max(psBackup, 0.38f);
            float MAX_ALPHA = 0.6f;
            // Add new layer material
            var colormat = Instantiate(Resources.Load<Material>("Materials/Spot"));
            float[] hsvValues = GameUtils.GetColorHSV(newColor);
            // The spot colour boosts saturation by 1.7 and maps value v to (v - 0.2) × 2.
            colormat.color = Color.HSVToRGB(hsvValues[0], hsvValues[1] * 1.7f, (hsvValues[2] - 0.2f) * 2);
            colormat.SetFloat("_AlphaFactor", MAX_ALPHA);
            materials[materials.Length - 1] = colormat;
            rend.materials = materials;

            var PART_DURATION = duration / 2f;

            float d = 0;
            // The middle vertex gets a z push as the spot lands.
            vecData[vi(xmid, ymid)].velocity += new Vector3(0, 0, 0.2f);

            audioDrip.Play();

            while (d < 1.0f) {
                if (!isCreateActive) break;
                // Pow(d, 0.04) rises almost at once, so the spot shrinks from 20 toward 4 within
                // the first frames.
                float scale = Mathf.Lerp(20f, 4, Mathf.Pow(d, 0.04f));
                colormat.mainTextureScale = new Vector2(scale, scale);
                // Offset (1 - scale) / 2 keeps the spot centred: scale 4 gives -1.5, and UV 0.5
                // still maps to 0.5.
                float offset = (1f - scale) * 0.5f;
                colormat.mainTextureOffset = new Vector2(offset, offset);
                yield return null;
                d += Time.deltaTime;
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }
            }
            InitCreateStirPanel(true, "TextColor");
            float total = 0;
            d = 0;
            while (d < PART_DURATION) {
                if (!isCreateActive) break;

                if (isFingerActive) {
                    total += Time.deltaTime;
                    d += Time.deltaTime;
                    CreateStirExamplePanel.SetActive(false);
                } else {
                    // Without a finger, the step still creeps on at 5% speed.
                    total += Time.deltaTime * 0.05f;
                    d += Time.deltaTime * 0.05f;
                }

                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }
                // The spot's scale eases from 4 down to 0.6 across this part.
                float scale = Mathf.Lerp(4f, 0.6f, GameUtils.EaseSigmoid(d / PART_DURATION, 3, -1));
                colormat.mainTextureScale = new Vector2(scale, scale);
                float offset = (1f - scale) * 0.5f;
                colormat.mainTextureOffset = new Vector2(offset, offset);
                // Alpha climbs from 0.6 to 0.95 only in the last quarter of the part.
                float d0 = Mathf.Clamp01((d - PART_DURATION * 0.75f) / (PART_DURATION * 0.25f));
                colormat.SetFloat("_AlphaFactor", Mathf.Lerp(MAX_ALPHA, 0.95f, d0));
                StirSlider.value = total / duration;
                yield return null;
            }
            // The colour is baked into the texture before the layer fades out, so it remains once
            // the layer is removed.
            ChangeSlimeColor(newColor);

            d = 0;
            while (d < PART_DURATION) {
                if (!isCreateActive) break;
                if (isFingerActive) {
                    total += Time.deltaTime;
                    d += Time.deltaTime;
                }
                if (IsEditorKey(KeyCode.LeftShift)) {
                    d += 5;
                }
                float d0 = d / PART_DURATION;
                // Alpha falls from 0.95 to 0 along an eased curve.
                colormat.SetFloat("_AlphaFactor", Mathf.Lerp(0.95f, 0f, GameUtils.EaseSigmoid(d0, 8, 0.3f)));
                StirSlider.value = total / duration;
                yield return null;
            }
            materials = new Material[rend.materials.Length - 1];
            for (int i = 0; i < materials.Length; i++) {
                materials[i] = rend.materials[i];
            }
            rend.materials = materials;
        } finally {
            relativeMovementConstraint = rmcBackup;
            isFixedDuringSwipe = ifdsBackup;
            physicsSpeed = psBackup;
            InitCreateStirPanel(false);
            // The state and panel advance to children even when the step was cut short.
            createState = "ChildrenSelect";
            GameUtils.FindDeepChild(CreatePanel, "CreateChildrenPanel").SetActive(true);
            DisableFingers();
        }
    }

    /// <summary>
    /// Applies the named slime's children, and optionally its audio and physics, and randomizes
    /// sound pitch. It then builds children over 300 steps that advance only while the player
    /// stirs, and afterwards renders the icon for the label step.
    /// </summary>
    IEnumerator CreateChildObjectsWithAnimation(string childname, int frames, bool autoColor) {
        GameUtils.FindDeepChild(CreatePanel, "CreateChildrenPanel").SetActive(false);
        // An empty child name skips loading and creates children from the current settings.
        if (childname != string.Empty) {
            yield return null;
            var sdata = SlimeStorage.GetSlimeData(childname);
            sdata.ApplyChildren(this);
            if (sdata.childCount > 0) {
                if (allowCreateChildOverride) {
                    sdata.ApplyAudio(this);
                    // Speed is pulled 70% (or 30%) toward the child slime's but never raised: 1.0
                    // toward 0.4 gives 0.58, or 0.82.
                    physicsSpeed = Mathf.Min(physicsSpeed, Mathf.Lerp(physicsSpeed, sdata.physicsSpeed, 0.7f));
                } else {
                    physicsSpeed = Mathf.Min(physicsSpeed, Mathf.Lerp(physicsSpeed, sdata.physicsSpeed, 0.3f));
                }
            }
        }
        // One pitch factor between 0.8 and 1.2 scales three sounds; the finally block does not
        // restore them.
        float pitchFactor = UnityEngine.Random.Range(0.8f, 1.2f);
        audioSlimeMove.pitch *= pitchFactor;
        audioSlimeStart.pitch *= pitchFactor;
        audioSlimeStop.pitch *= pitchFactor;

        createChild = childname;
        var rmcBackup = relativeMovementConstraint;
        var ifdsBackup = isFixedDuringSwipe;
        var psBackup = physicsSpeed;
        var fpsBackup = fingerPressStrength;

        try {
            StirSlider.value = 0;
            InitCreateStirPanel(true, "TextChildren");
            CreateStirExamplePanel.SetActive(true);

            // Auto colour rotates child material hues so the first lands on the slime's override
            // hue, keeping their spacing: first 0.1, second 0.3 and slime 0.5 give 0.5 and 0.7. S
            // and V shift by the slime's values × 2 - 1.
            if (autoColor) {
                //占位色
                float firstHue = 0.0f;
                var colorHsv = GameUtils.GetColorHSV(textureOverrideColor);
                Debug.Log(">>>>>>> new H: " + colorHsv[0] + ", S: " + colorHsv[1] + ", V: " + colorHsv[2]);
                for (int iMat = 0; iMat < childMaterials.Length; iMat++) {
                    var mat = childMaterials[iMat];
                    var matColorHsv = GameUtils.GetColorHSV(mat.color);
                    if (iMat == 0) {
                        firstHue = matColorHsv[0];
                    }
                    Debug.Log(">>>>>>> child H before: " + matColorHsv[0] + ", S: " + matColorHsv[1] + ", V: " + matColorHsv[2]);
                    matColorHsv[0] = (matColorHsv[0] - firstHue + colorHsv[0]) % 1f;
                    matColorHsv[1] = Mathf.Clamp01(matColorHsv[1] + colorHsv[1] * 2 - 1);
                    matColorHsv[2] = Mathf.Clamp01(matColorHsv[2] + colorHsv[2] * 2 - 1);
                    Debug.Log(">>>>>>> child H after : " + matColorHsv[0] + ", S: " + matColorHsv[1] + ", V: " + matColorHsv[2]);

                    mat.color = Color.HSVToRGB(matColorHsv[0], matColorHsv[1], matColorHsv[2]);
                }
            }

            // Stirring runs with a 0.01 movement limit, no press depth and no swipe pinning.
            relativeMovementConstraint = 0.01f;
            fingerPressStrength = 0;

            physicsSpeed = Mathf.Max(psBackup, 0.38f);
            isFixedDuringSwipe = false;
            // With 1000 children, 300 steps create about 3.3 children per step.
            var it = CreateChildObjects(frames);
            float lastAudioTime = 0;
            // Each MoveNext creates a batch. The drip sound plays at most every 1.2 seconds with a
            // random pitch.
            while (it.MoveNext()) {
                if (!audioDrip.isPlaying && Time.time - lastAudioTime > 1.2f) {
                    audioDrip.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
                    audioDrip.Play();
                    lastAudioTime = Time.time;
                }
                // Waits while no real finger moves; LeftShift in the editor or a cancelled create
                // ends the wait.
                while (!isFingerActive) {
                    if (IsEditorKey(KeyCode.LeftShift) || !isCreateActive) break;
                    bool isFingerDown = false;
                    foreach (var finger in LeanTouch.Fingers) {
                        if (finger.Down) {
                            isFingerDown = true;
                            break;
                        }
                    }
                    if (isFingerDown) {
                        // A fresh touch immediately runs frames / 40 + 1 = 8 extra steps.
                        for (int i = 0; i <= frames / 40; i++) {
                            if (!isCreateActive) break;
                            it.MoveNext();
                        }
                        break;
                    }
                    yield return null;
                }
                CreateStirExamplePanel.SetActive(false);
                if (children != null && children.Count > 0) {
                    var child = children[children.Count - 1];
                    // The newest child's vertex gets a z velocity push of 0.2.
                    vecData[child.v].velocity += new Vector3(0, 0, 0.2f);
                }
                // Progress is children created over ChildObjectCount.
                StirSlider.value = children != null && ChildObjectCount > 0 ? (float)children.Count / ChildObjectCount : 0;
                // LeftShift in the editor runs the remaining steps without yielding.
                if (!(Application.isEditor && Input.GetKey(KeyCode.LeftShift))) {
                    if (isCreateActive) {
                        yield return null;
                    }
                }
            }
        } finally {
            relativeMovementConstraint = rmcBackup;
            isFixedDuringSwipe = ifdsBackup;
            physicsSpeed = psBackup;
            fingerPressStrength = fpsBackup;
            InitCreateStirPanel(false);
            createState = "LabelSelect";

            // The icon is rendered even when the step was cut short, so the label panel gets an
            // image either way.
            var slimeTex = RenderSlimeIcon();
            GameUtils.FindDeepChild(CreateLabelPanel, "SlimeImage").GetComponent<RawImage>().texture = slimeTex;
            GameUtils.FindDeepChild(CreatePanel, "DoneSlimeImage").GetComponent<RawImage>().texture = slimeTex;
            GameUtils.FindDeepChild(CreateRecordPanel, "DoneSlimeImage").GetComponent<RawImage>().texture = slimeTex;
            CreateLabelPanel.SetActive(true);
            DisableFingers();
        }
    }

    public void ChangeToSavedSlime() {
        try {
            // A SerializationException from the saved slime falls back to the default slime.
            OnChangeSlime(PlayerPrefs.GetString("slimeName", DEFAULT_SLIME_NAME));
        } catch (SerializationException) {
            Debug.LogWarning("Unable to load file. Loading default...");
            OnChangeSlime(DEFAULT_SLIME_NAME);
        }
    }

    /// <summary>
    /// Logs where the fun area was opened from, then opens it.
    /// </summary>
    public void OnFunShow(string source) {
        var eventData = new Dictionary<string, object>() {
                { "source", source },
            };
        AnalyticsEvent("FunShow", eventData);
        FunShow();
    }

    public void FunShow() {
        DisableMainUI();
        FunAreaPanel.SetActive(true);
    }

    public void OnFunHide() {
        FunAreaPanel.SetActive(false);
        // Returns to where the fun area was opened from: play reloads the saved slime, and
        // selection reopens the list.
        if (appState == AppState.Play) {
            ChangeToSavedSlime();
        } else {
            OnShowSlimeSelection();
        }
    }

    public void ShowNotification(string content) {
        NotificationPanel.GetComponentInChildren<Text>().text = content;
        NotificationPanel.SetActive(true);
    }

    /// <summary>
    /// Starts a guess when one is available; otherwise shows the unavailable panel, with the award
    /// button only when the network check passes.
    /// </summary>
    public void OnGuessClick() {
        if (guessingGame.GetAvailableGuessCount() > 0) {
            FunAreaPanel.SetActive(false);
            guessingGame.Init();
            GuessUnavailablePanel.SetActive(false);
        } else {
            AnalyticsEvent("GuessUnavailable", new Dictionary<string, object>());

            var awardButton = GameUtils.FindDeepChild(GuessUnavailablePanel, "AwardButton").GetComponent<Button>();
            awardButton.onClick.RemoveAllListeners();

            var isReady = IsAwardedVideoReady();
            GameUtils.FindDeepChild(GuessUnavailablePanel, "DescriptionAward").SetActive(isReady);
            if (isReady) {
                awardButton.onClick.AddListener(() => { OnAwardedVideoGuessClick(); });
                awardButton.gameObject.SetActive(true);
            } else {
                awardButton.gameObject.SetActive(false);
            }

            GuessUnavailablePanel.SetActive(true);
        }
    }

    /// <summary>
    /// With isAdOk a guess is credited and the awarded panel shows; otherwise an error notification
    /// appears.
    /// </summary>
    void AllowGuess(bool isAdOk) {
        GuessUnavailablePanel.SetActive(false);
        if (isAdOk) {
            guessingGame.CreditGuess();
            GuessAwardedPanel.SetActive(true);
        } else {
            ShowNotification("Error: Video Unavailable");
        }
    }

    public void OnAwardedVideoGuessClick() {
        if (IsAwardedVideoReady()) {
            UnityEngine.PlugIn.Utils.PurchaseShow();
            AllowGuess(true);
        }
    }

    public void OnCreateShare() {
        GameUtils.FindDeepChild(CreatePanel, "CreateSharePanel").SetActive(true);
        var eventData = new Dictionary<string, object>() {
                { "proto", createProto },
                { "color", createColor },
                { "child", createChild },
                { "hasLabel", !string.IsNullOrEmpty(displayLabel) },
                { "label", displayLabel },
            };
        AnalyticsEvent("ShareCreateInit", eventData);
    }

    /// <summary>
    /// Saves the created slime and its icon under a new user file name built from the label. It
    /// then rebuilds the list, leaves create mode and switches to the new slime.
    /// </summary>
    public void OnCreateDone() {
        slimeName = SlimeStorage.CreateUserFname(displayLabel);
        SlimeStorage.Save(SlimeStorage.GetPersistentFname(slimeName), this);
        SaveIcon(SlimeStorage.GetPersistentIconFname(slimeName));
        CreateSlimeList();
        CreatePanel.SetActive(false);
        Bowl.SetActive(false);
        isCreateActive = false;
        var eventData = new Dictionary<string, object>() {
                { "proto", createProto },
                { "color", createColor },
                { "child", createChild },
                { "hasLabel", !string.IsNullOrEmpty(displayLabel) },
                { "label", displayLabel },
            };
        AnalyticsEvent("CreateDone", eventData);
        OnChangeSlime(slimeName);
    }

    /// <summary>
    /// Ends create mode at once, so the running create coroutines break, then cleans up over a few
    /// frames behind the busy panel.
    /// </summary>
    public void OnCreateCancel() {
        isCreateActive = false;
        BusyPanelShow();
        StartCoroutine(CreateCancelCR());
    }

    /// <summary>
    /// In play state, slime graphics are hidden for three frames before the saved slime loads;
    /// otherwise the selection reopens at My Slimes. The create ad counter steps back one, so 2
    /// becomes 1 and 0 becomes 2.
    /// </summary>
    IEnumerator CreateCancelCR() {
        GreenScreenOnboardPanel.SetActive(false);
        CreatePanel.SetActive(false);
        if (appState == AppState.Play) {
            DisableSlimeGraphics();
            yield return null;
            yield return null;
            yield return null;
            ChangeToSavedSlime();
        } else {
            OnShowSlimeSelection();
            OnChangeCategory("My Slimes");
        }
        Bowl.SetActive(false);
        int newCounter = (PlayerPrefs.GetInt("AdCreateCounter", 0) + AD_CREATE_COUNTER_MAX - 1) % AD_CREATE_COUNTER_MAX;
        PlayerPrefs.SetInt("AdCreateCounter", newCounter);
        var eventData = new Dictionary<string, object>() {
                { "state", createState },
                { "proto", createProto },
                { "color", createColor },
                { "child", createChild },
                {  "hasLabel", !string.IsNullOrEmpty(displayLabel) },
                { "label", displayLabel },
            };
        AnalyticsEvent("CreateCancel", eventData);
        BusyPanelHide();
    }

    /// <summary>
    /// Formats event data as key: value pairs joined with commas for logging; a null dictionary
    /// gives an empty string.
    /// </summary>
    static string AnalyticsDictToStr(Dictionary<string, object> eventData) {
        string dataStr = string.Empty;
        if (eventData != null) {
            var list = new List<string>();
            foreach (KeyValuePair<string, object> kv in eventData) {
                list.Add(kv.Key + ": " + Utilities.ToStringNullOk(kv.Value));
            }
            dataStr = string.Join(", ", list.ToArray());
        }
        return dataStr;
    }

    /// <summary>
    /// Sends one event to Unity Analytics, to Facebook app events and, when initialized, to
    /// Firebase. Each failure only logs a warning, and the Unity result is returned.
    /// </summary>
    public static AnalyticsResult AnalyticsEvent(string name, Dictionary<string, object> eventData) {
        AnalyticsResult result = Analytics.CustomEvent(name, eventData);
        if (result != AnalyticsResult.Ok) {
            Debug.LogWarning("Analytics event failed for '" + name + "'. Result: " + result);
        }

        // A NullReferenceException from the Facebook call is logged instead of propagating.
        try {
            FB.LogAppEvent(name, null, eventData);
        } catch (NullReferenceException) {
            Debug.LogWarning("Unable to send FB analytics event for '" + name + "'");
        }

        Debug.Log("Sent an Analytics Event: " + name + " - " + AnalyticsDictToStr(eventData));
        // In the editor, events are flushed at once.
        if (Application.isEditor) {
            Analytics.FlushEvents();
        }

        if (FirebaseHelper.isInitialized) {
            try {
                // Firebase parameters: strings pass through, float and double become double, and
                // bool, int and long become long, with true as 1. Values of other types are not
                // converted, and their slot is left empty.
                var analyticsParams = new Parameter[eventData.Count];
                int i = 0;
                foreach (KeyValuePair<string, object> entry in eventData) {
                    var data = entry.Value;
                    if (data is string) {
                        analyticsParams[i] = new Parameter(entry.Key, (string)data);
                    } else if (data is float || data is double) {
                        double dVal = (data is float) ? (float)data : (double)data;
                        analyticsParams[i] = new Parameter(entry.Key, dVal);
                    } else if (data is bool || data is int || data is long) {
                        long lVal = (data is bool) ? ((bool)data ? 1 : 0) : ((data is int) ? (int)data : (long)data);
                        analyticsParams[i] = new Parameter(entry.Key, lVal);
                    }
                    i++;
                }
                FirebaseAnalytics.LogEvent(name, analyticsParams);
            } catch (Exception e) {
                Debug.LogWarning("Unable to send Firebase analytics event for '" + name + "': " + e.Message);
            }
        }
        return result;
    }
}
