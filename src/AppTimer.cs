/*
 * Tracks accumulated time for each TimerSection, with at most one section timing at once after
 * each Start call. Start calls StopAll, which adds every attached timer's Total into its section's
 * total and detaches it, then attaches a new UnityTimer to the chosen section. GetAnalyticsData
 * folds the attached timer's Reset result into its total and reports totals by section name. Two
 * plain data holders sit alongside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SlimeCaptureFrame
{
	public Texture2D tx;
	public List<Vector3> fingers;
}

public class UnavailableElementData
{
	public GameObject buttonObj;
	public int lockDays = 0;
	public int secondsLeft = 0;
	public bool isAvailable = false;
	public string elementType;
}

class AppTimerData
{
	public float total;
	public UnityTimer timer;

	public AppTimerData()
	{
		this.timer = null;
		this.total = 0;
	}
}

public class AppTimer
{
	private static AppTimer instance;
	Dictionary<TimerSection,AppTimerData> timers;

	public AppTimer()
	{
		// Every enum value gets an entry up front, so the other methods' lookups by section always
		// find one.
		timers = new Dictionary<TimerSection, AppTimerData>();
		foreach (TimerSection sec in Enum.GetValues(typeof(TimerSection)))
		{
			timers[sec] = new AppTimerData();
		}
	}

	public static AppTimer Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new AppTimer();
			}
			return instance;
		}
	}

	public Dictionary<string,object> GetAnalyticsData()
	{
		Dictionary<string,object> dict = new Dictionary<string, object> ();
		foreach (var key in timers.Keys)
		{
			var value = timers [key];
			// The timer stays attached, so it keeps its section active after reporting.
			value.total += value.timer != null ? value.timer.Reset () : 0;
			dict [key.ToString()] = value.total;
		}
		return dict;
	}

	public void ResetAll()
	{
		foreach (var value in timers.Values)
		{
			// Totals are cleared but the running timer is kept.
			value.total=0;
			if(value.timer!=null)
				value.timer.Reset();
		}
	}

	public void StopAll()
	{
		foreach (var value in timers.Values)
		{
			if (value.timer != null)
			{
				value.total += value.timer.Total;
				value.timer = null;
			}
		}
	}
	public void Start(TimerSection sec)
	{
		StopAll();
		timers[sec].timer=UnityTimer.Start();
	}
}
