// Replacement for the touch library: one finger on the screen, in screen pixels.
using UnityEngine;

namespace Lean
{
	public class LeanFinger
	{
		public int Index;
		public Vector2 StartScreenPosition;
		public Vector2 LastScreenPosition;
		public Vector2 ScreenPosition;
		public bool StartedOverGui;
		public bool Set;
		public bool LastSet;
		public float Age;
		public float TotalDeltaMagnitude;

		// Touching this frame, but not last frame.
		public bool Down { get { return Set && !LastSet; } }

		// Touching last frame, but not this frame.
		public bool Up { get { return !Set && LastSet; } }

		public Vector3 GetWorldPosition(float distance)
		{
			return ScreenToWorld(ScreenPosition, distance);
		}

		public Vector3 GetLastWorldPosition(float distance)
		{
			return ScreenToWorld(LastScreenPosition, distance);
		}

		static Vector3 ScreenToWorld(Vector2 screenPosition, float distance)
		{
			var camera = Camera.main;
			if (camera == null) {
				Debug.LogError("LeanFinger: no main camera to convert a screen position");
				return Vector3.zero;
			}
			return camera.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, distance));
		}
	}
}
