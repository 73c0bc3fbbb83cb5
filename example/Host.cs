/*
 * Drives the game without a device. The constructor builds the scene and runs a first frame. Each
 * Run call then parses one text command and turns it into simulated touches, key presses, shakes,
 * messages to the slime, or direct button and input-field changes, each followed by one or more
 * frames through Step. Touch records the finger position, so a later drag starts where the
 * previous touch or drag ended. When paced, Step sleeps to hold frames to
 * Application.targetFrameRate, measured against a stopwatch started with the object, and Show
 * walks the two canvases and the slime to print the screen as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using DeadMosquito.AndroidGoodies;

/// <summary>
/// Plays Unity's part for the game: runs its frames and turns the commands of a script into
/// touches, keys and the scene's button presses.
/// </summary>
public class Host {
    public readonly GameObject slime;
    public readonly Slimer slimer;
    /// <summary>
    /// Last position given to Touch. A drag interpolates from here, so a drag with no earlier touch
    /// starts at (0,0).
    /// </summary>
    Vector2 fingerPosition;
    readonly bool paced;
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at which the current paced frame is due. It starts at zero with the
    /// clock and moves on one frame period per Step.
    /// </summary>
    double nextFrameTime;

    public Host(string dataDir, bool paced = false) {
        this.paced = paced;
        slime = Scene.Build(dataDir);
        slimer = slime.GetComponent<Slimer>();
        // One frame runs before any command, so a script starts from a scene that has already been
        // stepped once.
        Step();
    }

    // one frame; when paced, not sooner than Application.targetFrameRate allows, as on a device
    void Step() {
        EngineHost.RunFrame();
        if (paced) {
            nextFrameTime += 1.0 / Application.targetFrameRate;
            double wait = nextFrameTime - clock.Elapsed.TotalSeconds;
            if (wait > 0) {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            } else {
                // When running behind, the schedule moves up to now instead of keeping the
                // deficit, so later frames do not run back to back to catch up. At 60 fps, a frame
                // due at 1.000 s that finishes at 1.050 s resets the schedule to 1.050 s, and the
                // next frame is due at about 1.067 s.
                nextFrameTime -= wait;
            }
        }
    }

    public void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Step();
        }
    }

    void Touch(Vector2 position, TouchPhase phase) {
        fingerPosition = position;
        // Only finger 0 exists. Each call replaces the whole touch list and runs one frame with
        // it.
        Input.SetTouches(new Touch() { fingerId = 0, position = position, phase = phase });
        Step();
    }

    /// <summary>
    /// Runs one command line; a '#' standing as a word starts a comment ("#RRGGBB" is a colour).
    /// </summary>
    public void Run(string line) {
        // The '#' must follow the line start or whitespace and be followed by whitespace or the
        // line end. So "send SetColor #FF8000" keeps its colour, while "key Space # jump" is cut
        // at the space before the '#'.
        var comment = Regex.Match(line, @"(^|\s)#(\s|$)");
        string[] words = (comment.Success ? line.Substring(0, comment.Index) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) {
            return;
        }
        // Words from the third on are joined by single spaces, so runs of spaces in typed text
        // collapse to one.
        string rest = string.Join(" ", words.Skip(2));
        switch (words[0]) {
        case "frames":
            // A missing or non-numeric argument throws from the index or from int.Parse; argument
            // counts are not checked.
            Frames(int.Parse(words[1]));
            break;
        case "touch":
            Touch(new Vector2(Float(words[1]), Float(words[2])), TouchPhase.Began);
            break;
        case "drag":
            var from = fingerPosition;
            var to = new Vector2(Float(words[1]), Float(words[2]));
            int steps = int.Parse(words[3]);
            // Steps run from 1 to steps, so the start point is not repeated and the last step
            // lands exactly on the target. From (0,0) to (100,0) in 4 steps, the finger moves
            // through x 25, 50, 75 and 100, one frame each; 0 steps does nothing.
            for (int i = 1; i <= steps; i++) {
                Touch(Vector2.Lerp(from, to, i / (float)steps), TouchPhase.Moved);
            }
            break;
        case "release":
            // Clears the touch list and runs one frame with no finger down.
            Input.SetTouches();
            Step();
            break;
        case "key":
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1]);
            Input.SetKey(key, true);
            Step();
            // The key is down for exactly one frame; the release only takes effect on whatever
            // frame runs next.
            Input.SetKey(key, false);
            break;
        case "shake":
            // Acceleration is (3,3,3) for a single frame, then the reading from before is put
            // back.
            var still = Input.acceleration;
            Input.SetAcceleration(new Vector3(3, 3, 3));
            Step();
            Input.SetAcceleration(still);
            break;
        case "send":
            // The argument is every word after the method name; with none, the method is sent with
            // no argument.
            Send(words[1], words.Length > 2 ? string.Join(" ", words.Skip(2)) : null);
            break;
        case "click":
            var button = Active<Button>(words[1]);
            if (button != null) {
                // Invokes the listeners directly, without looking at interactable. A missing or
                // inactive button only prints a line.
                button.onClick.Invoke();
            }
            break;
        case "type":
            var field = Active<InputField>(words[1]);
            if (field != null) {
                field.text = rest;
            }
            break;
        case "choose":
            // Sets the path for the next EditorUtility open-file panel, such as DebugFileDialog
            // opens; the path is every word after the command.
            UnityEditor.EditorUtility.nextOpenFilePath = string.Join(" ", words.Skip(1));
            break;
        case "pause":
        case "resume":
            // Sends true for pause and false for resume to OnApplicationPause.
            slime.SendMessage("OnApplicationPause", words[0] == "pause");
            break;
        case "show":
            Console.Write(Show());
            break;
        default:
            throw new ArgumentException("Unknown command: " + line);
        }
    }

    // the component T on the active object of that name; else null, and one line says what is missing
    static T Active<T>(string name) where T : Component {
        // GameObject.Find returns only active objects, so a button on a hidden panel is reported
        // as missing.
        var go = GameObject.Find(name);
        T component = go == null ? null : go.GetComponent<T>();
        if (component == null) {
            Console.WriteLine(go == null ? "No active object " + name : name + " has no " + typeof(T).Name);
        }
        return component;
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under any system locale.
    /// </summary>
    static float Float(string text) {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    // What a scene button does: the argument as the type the method takes.
    void Send(string method, string arg) {
        if (arg == null) {
            slime.SendMessage(method);
            return;
        }
        // Collects the parameter types of every one-argument Slimer method of that name, public or
        // not, so all overloads are considered.
        var parameters = typeof(Slimer).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == method && m.GetParameters().Length == 1).Select(m => m.GetParameters()[0].ParameterType).ToList();
        object value = arg;
        // Types are checked in this order: int, then float, then Image; anything else passes the
        // text as a string. "5" goes as int 5 when an int overload exists, even if a float one
        // does too.
        if (parameters.Contains(typeof(int))) {
            value = int.Parse(arg);
        } else if (parameters.Contains(typeof(float))) {
            value = Float(arg);
        } else if (parameters.Contains(typeof(Image))) {
            // A new Image object carries the colour. "#FF8000" gives red 255/255 = 1, green
            // 128/255 ≈ 0.502 and blue 0. The text needs at least seven characters, and its first
            // character is skipped unread.
            var image = new GameObject("ColorButton").AddComponent<Image>();
            image.color = new Color(Convert.ToInt32(arg.Substring(1, 2), 16) / 255f, Convert.ToInt32(arg.Substring(3, 2), 16) / 255f, Convert.ToInt32(arg.Substring(5, 2), 16) / 255f);
            value = image;
        }
        slime.SendMessage(method, value);
    }

    /// <summary>
    /// The screen as text: what every active object under the canvases shows, then the slime and
    /// the scheduled notifications.
    /// </summary>
    public string Show() {
        var sb = new StringBuilder();
        foreach (var canvas in new[] { "Canvas", "RecordCutoutCanvas" }) {
            ShowObject(GameObject.Find(canvas).transform, 0, sb);
        }
        var vertices = slimer.mesh.vertices;
        // Deepest z is the largest vertex z and highest z the smallest. Decorations counts the
        // direct children of SlimeChildren, and slimeName is a private field read by reflection.
        sb.AppendFormat(CultureInfo.InvariantCulture, "slime {0}: deepest z {1:0.000}, highest z {2:0.000}, decorations {3}\n",
            typeof(Slimer).GetField("slimeName", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(slimer),
            vertices.Max(v => v.z), vertices.Min(v => v.z), slimer.SlimeChildren.transform.childCount);
        foreach (var notification in AGLocalNotifications.Scheduled) {
            sb.AppendLine("notification " + notification);
        }
        return sb.ToString();
    }

    static void ShowObject(Transform t, int depth, StringBuilder sb) {
        // This checks activeSelf, so an inactive object ends the walk for its whole subtree and
        // none of its children are printed.
        if (!t.gameObject.activeSelf) {
            return;
        }
        var shown = new List<string>();
        var text = t.GetComponent<Text>();
        if (text != null) {
            shown.Add("\"" + text.text + "\"");
        }
        var raw = t.GetComponent<RawImage>();
        if (raw != null && raw.texture != null) {
            shown.Add("image " + raw.texture.width + "x" + raw.texture.height);
        }
        var slider = t.GetComponent<Slider>();
        if (slider != null) {
            shown.Add("value " + slider.value.ToString("0.00", CultureInfo.InvariantCulture));
        }
        var input = t.GetComponent<InputField>();
        if (input != null) {
            shown.Add("input \"" + input.text + "\"");
        }
        var button = t.GetComponent<Button>();
        // Interactable buttons add nothing to the line; only buttons that are not interactable are
        // marked.
        if (button != null && !button.interactable) {
            shown.Add("not interactable");
        }
        // Indent is two spaces per level: Canvas/ListButton/Label sits at depth 2 and prints with
        // four leading spaces.
        sb.Append(new string(' ', depth * 2)).Append(t.name);
        if (shown.Count > 0) {
            sb.Append(": ").Append(string.Join(", ", shown));
        }
        sb.Append('\n');
        foreach (Transform child in t) {
            ShowObject(child, depth + 1, sb);
        }
    }
}
