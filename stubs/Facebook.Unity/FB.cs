// Sign-in and analytics service stand-in: initialises on the next frame, as the service answers later, and logs the app events.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void HideUnityDelegate(bool isUnityShown);

	public static class FB
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>
		/// onHideUnity is never called in this stub; the Facebook SDK calls it when its dialogs
		/// hide or show the game.
		/// </summary>
		public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null)
		{
			Debug.Log("FB: Init");
			new GameObject("FacebookSDK").AddComponent<InitAnswer>().onInitComplete = onInitComplete;
		}

		// A new app start: nothing is initialised yet.
		public static void ResetForTest()
		{
			IsInitialized = false;
		}

		class InitAnswer : MonoBehaviour
		{
			public InitDelegate onInitComplete;

			void Update()
			{
				IsInitialized = true;
				Destroy(gameObject);
				if (onInitComplete != null) {
					onInitComplete();
				}
			}
		}

		public static void ActivateApp()
		{
			Debug.Log("FB: ActivateApp");
		}

		public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
		{
			var items = new List<string>();
			if (parameters != null) {
				foreach (var kv in parameters) {
					items.Add(kv.Key + ": " + Utilities.ToStringNullOk(kv.Value));
				}
			}
			string sum = valueToSum.HasValue ? " valueToSum: " + valueToSum.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
			Debug.Log("FB event: " + logEvent + " {" + string.Join(", ", items) + "}" + sum);
		}
	}

	public static class Utilities
	{
		public static string ToStringNullOk(object o)
		{
			return o == null ? "null" : o.ToString();
		}
	}
}
