// Rewarded-video ad stand-in: never connected unless a test says so; showing a video is only logged.
namespace UnityEngine.PlugIn
{
	public static class Utils
	{
		static bool networkConnected;

		public static bool isNetworkConnected()
		{
			return networkConnected;
		}

		public static void PurchaseShow()
		{
			Debug.Log("Rewarded video shown");
		}

		public static void SetNetworkConnectedForTest(bool connected)
		{
			networkConnected = connected;
		}

		public static void ResetForTest()
		{
			networkConnected = false;
		}
	}
}
