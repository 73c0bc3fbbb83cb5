// Engine stand-in (Unity is not available here): the UI event system; with no layout, no UI element is ever under a point.
using System.Collections.Generic;

namespace UnityEngine.EventSystems {
    public class EventSystem : Behaviour {
        public static EventSystem current { get; set; }

        public EventSystem() {
            current = this;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { }
    }

    public class PointerEventData {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult {
    }
}
