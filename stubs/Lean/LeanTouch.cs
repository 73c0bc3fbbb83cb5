// Replacement for the touch library: turns the engine's touches into fingers once per frame.
using System.Collections.Generic;
using UnityEngine;

namespace Lean
{
	public class LeanTouch : MonoBehaviour
	{
		// Every finger touching the screen this frame, plus those that lifted this frame (Up).
		public static List<LeanFinger> Fingers = new List<LeanFinger>();

		static int lastUpdatedFrame = -1;

		void Awake()
		{
			Fingers.Clear();
			lastUpdatedFrame = -1;
		}

		void Update()
		{
			// Several LeanTouch objects must not advance the fingers twice in one frame.
			if (lastUpdatedFrame == Time.frameCount) {
				return;
			}
			lastUpdatedFrame = Time.frameCount;

			// Fingers that lifted last frame are gone now; the others remember last frame's state.
			Fingers.RemoveAll(f => !f.Set);
			foreach (var finger in Fingers) {
				finger.LastSet = finger.Set;
				finger.LastScreenPosition = finger.ScreenPosition;
				finger.Set = false;
			}

			foreach (var touch in Input.touches) {
				var finger = Find(touch.fingerId);
				bool touching = touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled;
				if (finger == null) {
					if (touching) {
						Fingers.Add(new LeanFinger {
							Index = touch.fingerId,
							StartScreenPosition = touch.position,
							LastScreenPosition = touch.position,
							ScreenPosition = touch.position,
							Set = true,
							LastSet = false,
						});
					}
					continue;
				}
				finger.ScreenPosition = touch.position;
				finger.TotalDeltaMagnitude += (finger.ScreenPosition - finger.LastScreenPosition).magnitude;
				if (touching) {
					finger.Set = true;
					finger.Age += Time.unscaledDeltaTime;
				}
			}
		}

		static LeanFinger Find(int index)
		{
			foreach (var finger in Fingers) {
				if (finger.Index == index) {
					return finger;
				}
			}
			return null;
		}
	}
}
