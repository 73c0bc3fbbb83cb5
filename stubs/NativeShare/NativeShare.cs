// Device stand-in for the share sheet and the store's rating page: requests are only logged.
using UnityEngine;

public static class NativeShare
{
	public static void Share(string body, string subject, string filePath, string chooserTitle, GameObject target, string callbackMethod)
	{
		Debug.Log("Share: file " + filePath + " text " + body + " (subject " + subject + ", chooser " + chooserTitle + ")");
	}

	public static void ShareFBMessenger(string filePath)
	{
		Debug.Log("Share to Messenger: file " + filePath);
	}

	public static void RateApp(string appStoreId, string packageName)
	{
		Debug.Log("RateApp: " + packageName);
	}
}
