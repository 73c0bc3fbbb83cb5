// Engine stand-in (Unity is not available here): animators keep their parameters and the last played state; nothing animates.
using System.Collections.Generic;

namespace UnityEngine {
    public class Animator : Behaviour {
        Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, int> m_Ints = new Dictionary<string, int>();
        HashSet<string> m_Triggers = new HashSet<string>();

        public string lastPlayedState { get; private set; }

        public void SetBool(string name, bool value) {
            m_Bools[name] = value;
        }

        public bool GetBool(string name) {
            bool value;
            return m_Bools.TryGetValue(name, out value) && value;
        }

        public void SetFloat(string name, float value) {
            m_Floats[name] = value;
        }

        public float GetFloat(string name) {
            float value;
            return m_Floats.TryGetValue(name, out value) ? value : 0f;
        }

        public void SetInteger(string name, int value) {
            m_Ints[name] = value;
        }

        public int GetInteger(string name) {
            int value;
            return m_Ints.TryGetValue(name, out value) ? value : 0;
        }

        public void SetTrigger(string name) {
            m_Triggers.Add(name);
        }

        public void ResetTrigger(string name) {
            m_Triggers.Remove(name);
        }

        public bool IsTriggerSet(string name) {
            return m_Triggers.Contains(name);
        }

        public void Play(string stateName) {
            lastPlayedState = stateName;
        }

        public void Play(string stateName, int layer, float normalizedTime) {
            lastPlayedState = stateName;
        }

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            m_Bools = new Dictionary<string, bool>(m_Bools);
            m_Floats = new Dictionary<string, float>(m_Floats);
            m_Ints = new Dictionary<string, int>(m_Ints);
            m_Triggers = new HashSet<string>(m_Triggers);
        }
    }
}
