// Engine stand-in (Unity is not available here): the editor's file dialog answers what the host chose beforehand.
namespace UnityEditor {
    public static class EditorUtility {
        public static string nextOpenFilePath { get; set; }

        // Returns and forgets nextOpenFilePath; string.Empty (dialog cancelled) when none is set.
        public static string OpenFilePanel(string title, string directory, string extension) {
            string path = nextOpenFilePath;
            nextOpenFilePath = null;
            return path ?? string.Empty;
        }
    }
}
