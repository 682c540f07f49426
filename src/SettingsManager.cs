/*
 * Keeps an inspector-edited list of named settings, whose values are stored through
 * CloudPlayerPrefs under "setting" plus the name and fall back to each setting's default. The
 * first instance to wake becomes Instance, builds the resolution choices from the native screen
 * height, and applies the chosen resolution. The static getters go through Instance and Find, so
 * the name passed must exist in the list, or Find's null causes an exception.
 */
using System;
using System.Globalization;
using UnityEngine;
using System.Collections.Generic;
 
public class SettingsManager : MonoBehaviour {

    public List<Setting> settings;

    public static SettingsManager Instance {
        get;
        private set;
    }

    private Resolution nativeResolution;

    void Awake() {
        // Later instances leave Instance untouched and do nothing in Awake.
        if (Instance == null) {
            Instance = this;
            nativeResolution = Screen.currentResolution;
            FindResolutions();
            LoadSettings();
        }
    }

    void FindResolutions() {
        // Only heights strictly below the native height are offered, followed by "Native", which
        // becomes the default; e.g. a native height of 720 gives "360p", "480p", "Native".
        int[] resolutions = new int[] {360, 480, 720, 1080};
        List<string> options = new List<string>();
        for (int i = 0; i < resolutions.Length; i++) {
            int res = resolutions[i];
            if (nativeResolution.height <= res) {
                break;
            }
            else if (nativeResolution.height > res) {
                options.Add(res +"p");
            }
        }
        options.Add("Native");
        // The list must contain a setting named "resolution".
        Find("resolution").values = options;
        Find("resolution").defaultValue = options[options.Count-1];
    }

    void SetResolution() {
        var resolution = ParseResolution();
        Debug.Log ("Set resolution " + resolution.width +"x"+ resolution.height + (Screen.fullScreen ? " fullscreen" : " windowed"));
        Screen.SetResolution(resolution.width, resolution.height, Screen.fullScreen);
    }

    Resolution ParseResolution() {
        Resolution ret = new Resolution();
        ret.height = nativeResolution.height;
        int res;
        // Strips the "p" and parses the rest; "Native" fails to parse and keeps the native height,
        // and any parsed height is then capped at the native height.
        if (int.TryParse(GetString("resolution").Replace("p", string.Empty), out res)) {
            ret.height = res;
        }
        if (ret.height > nativeResolution.height) {
            ret.height = nativeResolution.height;
        }

        float aspect = (float)Screen.width/(float)Screen.height;
        // Width follows the current window's aspect, e.g. 480p on a 1920x1080 window gives 480 ×
        // 1.777… = 853 after truncation.
        ret.width = (int)(ret.height * aspect);
        
        return ret;
    }

    public void LoadSettings(){
        SetResolution();
    }

    public Setting Find(string name) {
        foreach (var set in settings) {
            if (set.name == name) {
                return set;
            }
        }
        return null;
    }

    public static string GetString(string name) {
        var set = Instance.Find(name);
        return set.GetValue();
    }

    public static float GetFloat(string name) {
        var set = Instance.Find(name);
        return set.GetFloat();
    }

    public static int GetInt(string name) {
        var set = Instance.Find(name);
        return set.GetInt();
    }

    [Serializable]
    public class Setting {
        public string name;
        public string defaultValue;
        public List<string> values = new List<string>();


        public string GetValue() {
            // Keys are the setting name with "setting" in front, e.g. "settingshadows".
            return CloudPlayerPrefs.Instance.GetString("setting"+name, defaultValue);
        }

        public void SetValue(object val) {
            var strVal = val.ToString();
            // A setting with an empty values list takes any value; otherwise the value must be one
            // of the listed strings.
            if (values.Contains(strVal) || values.Count == 0) {
                CloudPlayerPrefs.Instance.SetString("setting"+name, strVal);
            }
            else {
                Debug.LogError ("Trying to put value '"+strVal+"' to setting '"+name+"' and it does not exist in list");
            }
        }

        public int GetInt() {
            int val = 0;
            // A value that fails to parse yields 0.
            int.TryParse(GetValue(), out val);
            return val;
        }

        public float GetFloat() {
            float val = 0;
            // Commas become dots so values written with a decimal comma still parse, and the dot is
            // read as the decimal point whatever the device's locale.
            float.TryParse(GetValue().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
            return val;
        }
    }
}
