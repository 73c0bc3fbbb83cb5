// Engine stand-in (Unity is not available here): UI events and their listeners.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) {
            if (call != null) m_Listeners.Add(call);
        }

        public void RemoveAllListeners() {
            m_Listeners.Clear();
        }

        // Listeners added or removed by a listener take effect from the next Invoke.
        public void Invoke() {
            foreach (var call in m_Listeners.ToArray()) call();
        }

        internal void CopyListenersFrom(UnityEvent source) {
            m_Listeners = new List<UnityAction>(source.m_Listeners);
        }
    }
}
