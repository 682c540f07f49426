using System;
using System.Collections.Generic;
using UnityEngine;

// Timed charges (the chest boosts) that come back one per period up to a maximum. The charges and
// the start of the running period live in CloudPlayerPrefs, so they survive a restart.
public class IntervalManager : MonoBehaviour {
    [Serializable]
    public class Interval {
        public string key;
        public int period = 3600;
        public int maxValue = 3;
        int used;

        // A pool never stored counts as full.
        public int value {
            get { return CloudPlayerPrefs.Instance.GetInt (key + "Charges", maxValue); }
            private set { CloudPlayerPrefs.Instance.SetInt (key + "Charges", value); }
        }

        // Wall time (Utils.Timestamp) at which the running period began.
        long since {
            get { return long.Parse (CloudPlayerPrefs.Instance.GetString (key + "Since", "0")); }
            set { CloudPlayerPrefs.Instance.SetString (key + "Since", value.ToString ()); }
        }

        public float GetTimeLeft () {
            return Math.Max (0, since + period - Utils.Timestamp ());
        }

        public void Use (int count) {
            // A full pool doesn't count time, so its first use starts the period.
            if (value >= maxValue) {
                since = Utils.Timestamp ();
            }
            value -= count;
            used += count;
            CloudPlayerPrefs.Instance.Save ();
        }

        public int GetUsedCount () {
            return used;
        }

        public void ClearUse () {
            used = 0;
        }

        // Gives the charges of every period passed since the last one, up to the maximum.
        public bool Tick () {
            long periods = (Utils.Timestamp () - since) / period;
            if (value >= maxValue || periods <= 0) {
                return false;
            }
            int given = (int)Math.Min (periods, maxValue - value);
            value += given;
            since += given * period;
            return true;
        }
    }

    public static IntervalManager Instance { get; private set; }

    public static event Action<Interval> OnIntervalGive;

    public List<Interval> intervals = new List<Interval> ();

    void Awake () {
        if (Instance == null) {
            Instance = this;
        }
    }

    void Update () {
        foreach (Interval interval in intervals) {
            if (interval.Tick () && OnIntervalGive != null) {
                OnIntervalGive (interval);
            }
        }
    }

    public Interval GetInterval (string key) {
        Interval interval = intervals.Find (i => i.key == key);
        // An unknown key gets the default period and maximum, so callers never get null.
        if (interval == null) {
            interval = new Interval { key = key };
            intervals.Add (interval);
        }
        return interval;
    }
}
