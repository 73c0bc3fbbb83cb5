/// <summary>
/// The platform's open-file dialog, used where no gallery exists.
/// </summary>
public static class DebugFileDialog {
    public enum OpenDialogType {
        Image,
        Video
    }

    public static string OpenDialog(OpenDialogType type) {
        string extensions = (type == OpenDialogType.Image) ? "png,jpg" : "mp4";
        string path = UnityEditor.EditorUtility.OpenFilePanel("Open " + type, string.Empty, extensions);
        return string.IsNullOrEmpty(path) ? string.Empty : path;
    }
}
