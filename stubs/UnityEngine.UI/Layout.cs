// Engine stand-in (Unity is not available here): scroll views and layout groups (settings only; positions come from RectTransform).
namespace UnityEngine.UI {
    public class ScrollRect : Behaviour {
        public Vector2 velocity { get; set; }
    }

    public class LayoutGroup : Behaviour {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class VerticalLayoutGroup : LayoutGroup {
    }
}
