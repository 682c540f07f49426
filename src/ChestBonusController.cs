/*
 * Shows how full a refilling interval is. Each image stands for one unit and is tinted active or
 * inactive, and a label counts down to the next unit until the maximum is reached. Images are
 * repainted on enable and whenever the interval manager reports a grant for this interval.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

public class ChestBonusController : MonoBehaviour {
    public string intervalKey = "chestBonus";
    public Color activeColor, inactiveColor;
    public TextMeshProUGUI timeLeft;
    public Transform imageContainer;
    List<VertexImage> images = new List<VertexImage> ();

    IntervalManager.Interval interval;

    void Awake () {
        // GetComponentsInChildren also returns the container itself if it has a VertexImage, so
        // that entry is removed. Looping backward keeps RemoveAt from skipping items.
        imageContainer.GetComponentsInChildren<VertexImage> (images);
        for (int i = images.Count - 1; i >= 0; i--) {
            if (images[i].transform == imageContainer) {
                images.RemoveAt (i);
            }
        }
        interval = IntervalManager.Instance.GetInterval (intervalKey);
    }

    void OnEnable () {
        IntervalManager.OnIntervalGive += OnIntervalUpdated;
        UpdateImages ();
    }

    void OnDisable () {
        IntervalManager.OnIntervalGive -= OnIntervalUpdated;
    }

    void OnIntervalUpdated (IntervalManager.Interval i) {
        // This is a reference comparison, so grants for other intervals are ignored.
        if (i == interval) {
            UpdateImages ();
        }
    }

    void Update () {
        if (interval.value < interval.maxValue) {
            timeLeft.text = "Next boost in: " + Utils.HumanTime (interval.GetTimeLeft ());
        } else {
            timeLeft.text = "You have full boosts!";
        }
    }

    void UpdateImages () {
        for (int i = 0; i < images.Count; i++) {
            // Image i is lit once the value reaches i+1; for example, a value of 2 lights images 0
            // and 1.
            bool active = interval.value >= (i + 1);
            if (active) {
                images[i].color = activeColor;
            } else {
                images[i].color = inactiveColor;
            }
        }
    }
}
