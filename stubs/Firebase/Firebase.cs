// Service stand-in for Firebase: dependencies are always available and analytics events are logged.
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
	/// <summary>
	/// Only Available exists here, so callers never see the other statuses the Firebase SDK reports
	/// for missing or outdated services.
	/// </summary>
	public enum DependencyStatus
	{
		Available
	}

	public class FirebaseApp
	{
		public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
		{
			return Task.FromResult(DependencyStatus.Available);
		}
	}
}

namespace Firebase.Analytics
{
	public class Parameter
	{
		public string Name { get; private set; }
		public object Value { get; private set; }

		public Parameter(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public Parameter(string name, long value)
		{
			Name = name;
			Value = value;
		}

		public Parameter(string name, double value)
		{
			Name = name;
			Value = value;
		}

		public override string ToString()
		{
			string type = Value is long ? "long" : Value is double ? "double" : "string";
			string text = Value == null ? "null" : System.Convert.ToString(Value, CultureInfo.InvariantCulture);
			return Name + ": " + text + " (" + type + ")";
		}
	}

	public static class FirebaseAnalytics
	{
		public static void LogEvent(string name, params Parameter[] parameters)
		{
			var items = new List<string>();
			if (parameters != null) {
				foreach (var parameter in parameters) {
					if (parameter != null) {
						items.Add(parameter.ToString());
					}
				}
			}
			Debug.Log("Firebase event: " + name + " {" + string.Join(", ", items) + "}");
		}
	}
}

namespace Firebase.Messaging
{
	// Cloud messages never arrive on this host; the game only imports the namespace.
	public static class FirebaseMessaging
	{
	}
}
