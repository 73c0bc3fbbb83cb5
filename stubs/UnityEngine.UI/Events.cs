// Engine stand-in (Unity is not available here): UI events and their listeners.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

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

    public class UnityEvent<T0> {
        List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void Invoke(T0 arg0) {
            foreach (var call in m_Listeners.ToArray()) call(arg0);
        }

        internal void CopyListenersFrom(UnityEvent<T0> source) {
            m_Listeners = new List<UnityAction<T0>>(source.m_Listeners);
        }
    }
}
