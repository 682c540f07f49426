/*
 * Binds a UI slider to the setting named by playerPrefsKey. Awake loads the stored value into the
 * slider, and each OnValueUpdate writes the slider value back and rebuilds the title label in the
 * chosen format.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

public class SliderSelectionController : MonoBehaviour
{
    public TextMeshProUGUI optionsTitle;
    public Slider slider;
    public SliderValueType type = SliderValueType.INT;
    public List<string> valueList = new List<string>();
    public string playerPrefsKey = string.Empty;
    public string title = string.Empty;
    public string suffix = string.Empty;

    public enum SliderValueType
    {
        FLOAT,
        INT,
        PERCENT,
        LIST
    }

    void Awake()
    {
        slider.value = SettingsManager.Instance.Find(playerPrefsKey).GetFloat();
        OnValueUpdate();
    }

    public void OnValueUpdate()
    {        
        SettingsManager.Instance.Find(playerPrefsKey).SetValue(slider.value);       

        var label = string.Empty;

        if (type == SliderValueType.FLOAT)
        {
            label = slider.value.ToString();
        }else if (type == SliderValueType.INT)
        {
            label = ((int)slider.value).ToString();
        } else if (type == SliderValueType.PERCENT)
        {
            // PERCENT expects a slider from 0 to 1: 0.456 shows as 45, because the value is
            // truncated rather than rounded.
            label = ((int)(slider.value * 100.0f)).ToString();
        }else if (type == SliderValueType.LIST)
        {
            var range = slider.maxValue - slider.minValue;
            var step = range / valueList.Count;
            // LIST splits the range into equal buckets. With minimum 0, maximum 3 and three
            // entries, step is 1, so 2.5 picks entry 2 and 3.0 gives index 3, which is clamped to
            // 2.
            var index = (int)(slider.value / step);
            label = valueList[Mathf.Clamp(index, 0, valueList.Count - 1)];
        }        

        optionsTitle.text = title + label + suffix;
    }
}
