// Ad service stand-in: no ad is ready unless a test says so; Show answers that the ad finished.
using System;

namespace UnityEngine.Advertisements
{
	public enum ShowResult
	{
		Failed,
		Finished
	}

	public class ShowOptions
	{
		public Action<ShowResult> resultCallback;
	}

	public static class Advertisement
	{
		static bool ready;

		// How many ads were shown since the start or the last ResetForTest.
		public static int ShowCount;

		public static bool IsReady(string placementId)
		{
			return ready;
		}

		public static void Show(string placementId, ShowOptions options)
		{
			Debug.Log("Ad shown: " + placementId);
			ShowCount++;
			if (options != null && options.resultCallback != null) {
				options.resultCallback(ShowResult.Finished);
			}
		}

		public static void SetReadyForTest(bool isReady)
		{
			ready = isReady;
		}

		public static void ResetForTest()
		{
			ready = false;
			ShowCount = 0;
		}
	}
}
