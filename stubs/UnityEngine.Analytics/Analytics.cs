// Analytics service stand-in: custom events are logged and always accepted.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult
	{
		Ok
	}

	public static class Analytics
	{
		public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
		{
			var items = new List<string>();
			if (eventData != null) {
				foreach (var kv in eventData) {
					items.Add(kv.Key + ": " + (kv.Value == null ? "null" : kv.Value.ToString()));
				}
			}
			Debug.Log("Analytics event: " + customEventName + " {" + string.Join(", ", items) + "}");
			return AnalyticsResult.Ok;
		}

		/// <summary>
		/// Does nothing here, unlike Unity, which sends its queued events.
		/// </summary>
		public static AnalyticsResult FlushEvents()
		{
			return AnalyticsResult.Ok;
		}
	}
}
