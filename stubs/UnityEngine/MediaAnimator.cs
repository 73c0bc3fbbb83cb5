// Engine stand-in (Unity is not available here): animators take parameters and states; nothing animates.
namespace UnityEngine {
    public class Animator : Behaviour {
        public void SetBool(string name, bool value) {
        }

        public void SetTrigger(string name) {
        }

        public void Play(string stateName, int layer, float normalizedTime) {
        }
    }
}
