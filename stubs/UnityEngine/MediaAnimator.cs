// Engine stand-in (Unity is not available here): animators keep their parameters and the last played state; nothing animates.
using System.Collections.Generic;

namespace UnityEngine {
    public class Animator : Behaviour {
        Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        HashSet<string> m_Triggers = new HashSet<string>();

        public string lastPlayedState { get; private set; }

        public void SetBool(string name, bool value) {
            m_Bools[name] = value;
        }

        public void SetTrigger(string name) {
            m_Triggers.Add(name);
        }

        public void Play(string stateName, int layer, float normalizedTime) {
            lastPlayedState = stateName;
        }

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            m_Bools = new Dictionary<string, bool>(m_Bools);
            m_Triggers = new HashSet<string>(m_Triggers);
        }
    }
}
