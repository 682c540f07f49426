/*
 * Keeps typed key-value settings in six dictionaries, writes them to a local binary file, and
 * exchanges the same bytes with the backend through Backend.Save, Load and LoadShared. There are
 * two roles, personal and shared, chosen by the serialized is_shared flag and held in Instance and
 * SharedInstance, and each role has its own save file. JSON values live in a cache beside the
 * dictionaries and become string entries only when Save runs HandleJsonCache, so CreateBytes sees
 * them only after a Save. CreateBytes and LoadFromBytes walk the six dictionaries in the same
 * order, and the int entry version decides whether a cloud copy replaces the local data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using SimpleJson;

public class CloudPlayerPrefs : MonoBehaviour
{
    /// <summary>
    /// Raised after each successful LoadFromBytes on the personal instance only.
    /// </summary>
    public static event Action OnLoaded;
    public static CloudPlayerPrefs Instance { get; private set; }

    public bool IsShared { get { return is_shared; } private set { is_shared = value; } }

    public static CloudPlayerPrefs SharedInstance { get; private set; }

    /// <summary>
    /// Set in the inspector; Awake reads it to choose the shared or personal role and its save
    /// file.
    /// </summary>
    [SerializeField]
    private bool is_shared;

    /// <summary>
    /// Parsed or set JSON by key; each entry replaces the matching strings entry at the next Save,
    /// and every successful load drops them all.
    /// </summary>
    private Dictionary<string, JsonObject> jsonCache = new Dictionary<string, JsonObject>();

    public Dictionary<string, float> floats = new Dictionary<string, float>();
    public Dictionary<string, int> ints = new Dictionary<string, int>();
    public Dictionary<string, string> strings = new Dictionary<string, string>();

    public Dictionary<string, List<int>> intList = new Dictionary<string, List<int>>();
    public Dictionary<string, List<float>> floatList = new Dictionary<string, List<float>>();
    public Dictionary<string, List<string>> stringList = new Dictionary<string, List<string>>();

    /// <summary>
    /// Kept as JSON under the key antihax_log; SaveToBackend uploads it and resets it to an empty
    /// object after a successful upload.
    /// </summary>
    public JsonObject GetLog()
    {
        return GetJson("antihax_log");
    }

    public void SetLog(JsonObject log)
    {
        SetJson("antihax_log", log);
    }

    /// <summary>
    /// Only the first object of each role registers and loads; a later object of the same role
    /// still survives scene loads but stays unregistered and empty.
    /// </summary>
    void Awake()
    {
        if (IsShared)
        {
            InitShared();
        }
        else
        {
            InitPersonal();
        }

        DontDestroyOnLoad(gameObject);
    }

    void InitPersonal()
    {
        if (Instance == null)
        {
            Instance = this;
            IsShared = false;
            Load();
        }
    }

    void InitShared()
    {
        if (SharedInstance == null)
        {
            SharedInstance = this;
            IsShared = true;
            Load();
        }
    }

    /// <summary>
    /// Each role has its own file under persistentDataPath, so the two never overwrite each other.
    /// </summary>
    private string GetSaveFilePath()
    {
        if (IsShared)
        {
            return Application.persistentDataPath + "/" + "SharedCloudPlayerPrefs.save";
        }
        else
        {
            return Application.persistentDataPath + "/" + "CloudPlayerPrefs.save";
        }
    }

    public void ClearAll()
    {
        floats.Clear();
        strings.Clear();
        ints.Clear();
        intList.Clear();
        floatList.Clear();
        stringList.Clear();

        jsonCache.Clear();
    }

    /// <summary>
    /// Removing the key from jsonCache as well stops a cached object from writing the string back
    /// on the next Save.
    /// </summary>
    public void DeleteKey(string key)
    {
        floats.Remove(key);
        strings.Remove(key);
        ints.Remove(key);
        intList.Remove(key);
        floatList.Remove(key);
        stringList.Remove(key);
        jsonCache.Remove(key);
    }

    public float GetFloat(string key, float defaultValue = 0)
    {
        if (floats.ContainsKey(key))
            return floats[key];

        return defaultValue;
    }

    public int GetInt(string key, int defaultValue = 0)
    {
        if (ints.ContainsKey(key))
            return ints[key];

        return defaultValue;
    }

    public string GetString(string key, string defaultValue = "")
    {
        if (strings.ContainsKey(key))
            return strings[key];

        return defaultValue;
    }

    /// <summary>
    /// Returns the cached object when there is one, so edits made to it are kept and written on
    /// Save. Otherwise the stored string, or { } when it is absent, is parsed and cached. Text that
    /// fails to parse gives a new empty object that is not cached.
    /// </summary>
    public JsonObject GetJson(string key)
    {
        if (jsonCache.ContainsKey(key))
            return jsonCache[key];

        try
        {
            string jsonString = GetString(key, "{ }");
            JsonObject json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(jsonString);
            jsonCache[key] = json;
            return json;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            return new JsonObject();
        }
    }

    /// <summary>
    /// Reads with the default before adding: on a missing key with default 1 and change 0.5, the
    /// value stored is 1.5.
    /// </summary>
    public void ChangeFloat(string key, float change, float defaultValue = 0)
    {
        float originalFloat = GetFloat(key, defaultValue);
        originalFloat = originalFloat + change;
        SetFloat(key, originalFloat);
    }

    /// <summary>
    /// With an absent key, default 0 and change 5, the stored value becomes 5.
    /// </summary>
    public void ChangeInt(string key, int change, int defaultValue = 0)
    {
        int originalInt = GetInt(key, defaultValue);
        originalInt = originalInt + change;
        SetInt(key, originalInt);
    }

    /// <summary>
    /// A stored list is returned itself, so changes to it are kept; for a missing key the new list
    /// is not stored, and adding to it changes nothing.
    /// </summary>
    public List<float> GetFloatList(string key)
    {
        if (floatList.ContainsKey(key))
            return floatList[key];

        return new List<float>();
    }

    public List<int> GetIntList(string key)
    {
        if (intList.ContainsKey(key))
            return intList[key];

        return new List<int>();
    }

    public List<string> GetStringList(string key)
    {
        if (stringList.ContainsKey(key))
            return stringList[key];

        return new List<string>();
    }

    public void SetFloat(string key, float value)
    {
        floats[key] = value;
    }

    public void SetInt(string key, int value)
    {
        ints[key] = value;
    }

    public void SetString(string key, string value)
    {
        strings[key] = value;
    }

    public void SetIntList(string key, List<int> value)
    {
        intList[key] = value;
    }

    public void SetFloatList(string key, List<float> value)
    {
        floatList[key] = value;
    }

    public void SetStringList(string key, List<string> value)
    {
        stringList[key] = value;
    }

    /// <summary>
    /// Touches only the cache; GetString on the same key keeps returning the old text until Save
    /// copies the object into strings.
    /// </summary>
    public void SetJson(string key, JsonObject json)
    {
        jsonCache[key] = json;
    }

    /// <summary>
    /// Writes each cached object's text into strings, replacing any plain string stored under the
    /// same key.
    /// </summary>
    void HandleJsonCache()
    {
        foreach (var kv in jsonCache)
        {
            SetString(kv.Key, kv.Value.ToString());
        }
    }

    /// <summary>
    /// Creates the list on first use, unlike GetIntList, so values added here are always stored.
    /// </summary>
    public void AddIntToList(string listKey, int value)
    {
        if (!intList.ContainsKey(listKey))
        {
            intList[listKey] = new List<int>();
        }

        intList[listKey].Add(value);
    }

    public void AddFloatToList(string listKey, float value)
    {
        if (!floatList.ContainsKey(listKey))
        {
            floatList[listKey] = new List<float>();
        }

        floatList[listKey].Add(value);
    }

    public void AddStringToList(string listKey, string value)
    {
        if (!stringList.ContainsKey(listKey))
        {
            stringList[listKey] = new List<string>();
        }

        stringList[listKey].Add(value);
    }

    /// <summary>
    /// Checks the six dictionaries only; a key that exists only in jsonCache so far is not found
    /// until Save copies it into strings.
    /// </summary>
    public bool HasKey(string key)
    {
        if (floats.ContainsKey(key))
            return true;

        if (strings.ContainsKey(key))
            return true;

        if (ints.ContainsKey(key))
            return true;

        if (intList.ContainsKey(key))
            return true;

        if (floatList.ContainsKey(key))
            return true;

        if (stringList.ContainsKey(key))
            return true;

        return false;
    }

    public bool HasFloat(string key)
    {
        return floats.ContainsKey(key);
    }

    public bool HasInt(string key)
    {
        return ints.ContainsKey(key);
    }

    public bool HasString(string key)
    {
        return strings.ContainsKey(key);
    }

    public bool HasFloatList(string key)
    {
        return floatList.ContainsKey(key);
    }

    public bool HasIntList(string key)
    {
        return intList.ContainsKey(key);
    }

    public bool HasStringList(string key)
    {
        return stringList.ContainsKey(key);
    }

    /// <summary>
    /// Order matters here: the JSON cache is copied into strings before CreateBytes runs, otherwise
    /// the file would hold the JSON as it stood at the previous save. Any exception, from the
    /// profile save onward, is logged and the remaining steps are skipped.
    /// </summary>
    public void Save()
    {
        try
        {
            //save profile first
            Profile.GetProfile().Save();

            //save unity playerprefs aswell
            PlayerPrefs.Save();

            HandleJsonCache();

            string saveFile = GetSaveFilePath();
            byte[] contents = CreateBytes();
            File.WriteAllBytes(saveFile, contents);

            Debug.Log("Saved: " + FriendlyName());
        }
        catch (Exception e)
        {
            Debug.LogError("CloudPlayerPrefs could not be saved.");
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Used only by the shared role when no local file exists, to supply the built-in starting
    /// values.
    /// </summary>
    void LoadFromResources()
    {
        var file = Resources.Load("SharedPlayerPrefs") as TextAsset;

        if (file != null)
        {
            LoadFromBytes(file.bytes);
        }
    }

    public string FriendlyName()
    {
        if (IsShared)
            return "Shared";

        return "Personal";
    }

    /// <summary>
    /// A personal instance with no save file keeps its empty dictionaries; the shared one falls
    /// back to the Resources copy.
    /// </summary>
    public void Load()
    {
        try
        {
            if (File.Exists(GetSaveFilePath()))
            {
                LoadFromBytes(File.ReadAllBytes(GetSaveFilePath()));

                Debug.Log("Loaded local: " + FriendlyName());
            }
            else
            {
                if (IsShared)
                {
                    LoadFromResources();
                    Debug.Log("Loaded from resources: " + FriendlyName());
                }
            }

            // The cache is cleared here even when LoadFromBytes returned false and kept the old
            // dictionaries.
            jsonCache.Clear();
        }
        catch (Exception e)
        {
            Debug.LogError("CloudPlayerPrefs could not be loaded");
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Writes floats, ints and strings, then the float, int and string lists; LoadFromBytes reads
    /// in this same order, so the two have to change together. jsonCache itself is not written,
    /// only what HandleJsonCache has already copied into strings.
    /// </summary>
    public byte[] CreateBytes()
    {
        List<byte> bytes = new List<byte>();
        bytes.AddRange(ByteConversions.GetBytes(floats));
        bytes.AddRange(ByteConversions.GetBytes(ints));
        bytes.AddRange(ByteConversions.GetBytes(strings));

        bytes.AddRange(ByteConversions.GetBytes(floatList));
        bytes.AddRange(ByteConversions.GetBytes(intList));
        bytes.AddRange(ByteConversions.GetBytes(stringList));

        return bytes.ToArray();
    }

    public bool LoadFromBytes(byte[] bytes)
    {
        // One offset is shared by all six reads, so each GetDictionary call starts where the
        // previous one ended, while each value's own bytes are decoded from a dataOffset of 0. A
        // duplicate key makes Add throw, which fails the whole load and returns false, like any
        // other error.
        int offset = 0;
        try
        {
            // Read into new dictionaries, put in place only once all six are read, so data that is
            // corrupted or cut off part-way leaves the current values as they were.
            var readFloats = new Dictionary<string, float>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                int dataOffset = 0;
                float value = ByteConversions.ReadFloat(kvDataPair.Value, ref dataOffset);
                readFloats.Add(kvDataPair.Key, value);
            }

            var readInts = new Dictionary<string, int>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                int dataOffset = 0;
                int value = ByteConversions.ReadInt(kvDataPair.Value, ref dataOffset);
                readInts.Add(kvDataPair.Key, value);
            }

            var readStrings = new Dictionary<string, string>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                string value = Encoding.UTF8.GetString(kvDataPair.Value, 0, kvDataPair.Value.Length);
                readStrings.Add(kvDataPair.Key, value);
            }

            var readFloatList = new Dictionary<string, List<float>>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                int dataOffset = 0;
                readFloatList.Add(kvDataPair.Key, ByteConversions.GetFloatListFromBytes(kvDataPair.Value, ref dataOffset));
            }

            var readIntList = new Dictionary<string, List<int>>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                int dataOffset = 0;
                readIntList.Add(kvDataPair.Key, ByteConversions.GetIntListFromBytes(kvDataPair.Value, ref dataOffset));
            }

            var readStringList = new Dictionary<string, List<string>>();
            foreach (var kvDataPair in ByteConversions.GetDictionary(bytes, ref offset))
            {
                int dataOffset = 0;
                readStringList.Add(kvDataPair.Key, ByteConversions.GetStringListFromBytes(kvDataPair.Value, ref dataOffset));
            }

            floats = readFloats;
            ints = readInts;
            strings = readStrings;
            floatList = readFloatList;
            intList = readIntList;
            stringList = readStringList;
            // JSON read or set before now stands for strings this load has replaced.
            jsonCache.Clear();

            // Only the personal instance announces its loads.
            if (!IsShared)
                if (OnLoaded != null)
                    OnLoaded();

            return true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        return false;
    }

    /// <summary>
    /// The version lives in ints, so it is part of the bytes that CreateBytes writes and that
    /// LoadFromBytes replaces.
    /// </summary>
    int GetVersion()
    {
        return GetInt("version", 0);
    }

    private void SetVersion(int version)
    {
        SetInt("version", version);
    }

    /// <summary>
    /// For the personal role, Backend.Load is given the local version, and only a newer cloud copy
    /// of at least 5 bytes replaces the local data; an older or equal version, or an empty save,
    /// counts as success with no change. For the shared role, the shared binary is loaded the same
    /// way but with no version check.
    /// </summary>
    public void LoadFromBackend(Action<bool> callback)
    {
        if (!IsShared)
        {
            int version = GetVersion();

            Backend.Instance.Load(version, (Backend.LoadResult loadResult) =>
            {
                if (!loadResult.success)
                {
                    callback(false);
                    Debug.LogError("Cloud load failed:" + FriendlyName());
                    return;
                }

                // Example: a local version of 6 with a cloud version of 6 stops here, since
                // Backend.Load has already skipped the download.
                if (loadResult.version <= version)
                {
                    Debug.Log("Version mismatch: " + loadResult.version + " <= " + version);
                    callback(true);
                    return;
                }

                // Catches the empty array that Backend.Load returns when the server has no save.
                if (loadResult.data == null || loadResult.data.Length < 5)
                {
                    Debug.Log("Cloud data was < 5 bytes");
                    callback(true);
                    return;
                }

                if (LoadFromBytes(loadResult.data) == false)
                {
                    Debug.LogError("Cloud load failed from " + loadResult.data.Length + " bytes:" + FriendlyName());
                    callback(false);
                    return;
                }

                // Set after LoadFromBytes, which replaced the ints dictionary that holds the
                // version, so the local number ends up matching the server's.
                SetVersion(loadResult.version);

                // Writes the new values to the local file, so the next start loads them without
                // the backend.
                Save();

                callback(true);
            });
        }
        else
        {
            Backend.Instance.LoadShared((Backend.LoadResult loadResult) =>
            {
                if (!loadResult.success)
                {
                    callback(false);
                    Debug.LogError("Cloud load failed:" + FriendlyName());
                    return;
                }

                if (loadResult.data == null || loadResult.data.Length < 5)
                {
                    Debug.Log("Cloud data was " + (loadResult.data == null ? 0 : loadResult.data.Length) + " bytes");
                    callback(true);
                    return;
                }

                if (LoadFromBytes(loadResult.data) == false)
                {
                    Debug.LogError("Cloud load failed from " + loadResult.data.Length + " bytes:" + FriendlyName());
                    callback(false);
                    return;
                }

                Save();
                callback(true);
            });
        }
    }

    public void SaveToBackend(Action<bool> callback)
    {
        if (!IsShared)
        {
            // Bumps the version first, for example from 7 to 8, and saves locally so that both the
            // file and the uploaded bytes carry 8. Save also copies the JSON cache, including the
            // log, into strings before CreateBytes runs.
            int version = GetVersion() + 1;
            SetVersion(version);

            Save();

            Backend.Instance.Save(CreateBytes(), version, GetLog(), (Backend.JsonResponse json) =>
            {
                // The log is emptied and saved locally only after the server accepts the upload,
                // so a failed upload keeps the log for the next try.
                if (json.success)
                {
                    SetLog(new JsonObject());
                    Save();
                }

                if (callback != null)
                    callback(json.success);
            });
        }
        else
        {
            // A shared instance never uploads from here; the callback gets false.
            Debug.LogError("Shared can be only saved in Editor");
            callback(false);
        }
    }
}
