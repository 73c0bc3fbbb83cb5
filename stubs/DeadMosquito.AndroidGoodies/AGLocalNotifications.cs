// Device stand-in for local notifications: scheduled ones are kept in a list instead of being shown.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadMosquito.AndroidGoodies
{
	public class ScheduledNotification
	{
		public int id;
		public DateTime when;
		public string title;
		public string message;

		public override string ToString()
		{
			return "#" + id + " " + when + ": " + title + " - " + message;
		}
	}

	public class AGLocalNotifications
	{
		public static readonly List<ScheduledNotification> Scheduled = new List<ScheduledNotification>();

		/// <summary>
		/// Color, sound, vibrate, lights and smallIcon are ignored in this stub; the plugin applies
		/// them to the notification it shows.
		/// </summary>
		public static void ShowNotification(int id, DateTime when, string title, string message, Color color = default(Color),
			bool sound = true, bool vibrate = true, bool lights = true, string smallIcon = null)
		{
			Scheduled.RemoveAll(n => n.id == id);
			var notification = new ScheduledNotification { id = id, when = when, title = title, message = message };
			Scheduled.Add(notification);
			Debug.Log("Notification scheduled: " + notification);
		}

		public static void CancelNotification(int id)
		{
			Scheduled.RemoveAll(n => n.id == id);
			Debug.Log("Notification cancelled: #" + id);
		}
	}
}
