/*
 * Tracks whether the local profile has edits and uploads it to Backend only when it does. The flag
 * is kept in PlayerPrefs, so it survives restarts. SetObject is the write path that sets the flag
 * and raises OnProfileChanged, and UseCar counts car uses and writes the most used car into the
 * profile.
 */
using UnityEngine;
using System;
using SimpleJson;

public static class ProfileHelper
{
    public static event Action OnProfileChanged;

    public static bool HasChanged
    {
        get
        {
            return PlayerPrefs.GetInt("profileHasChanged", 0) > 0;
        }
        set
        {
            PlayerPrefs.SetInt("profileHasChanged", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Only a successful upload clears the flag, saves it and calls onComplete. onComplete is not
    /// called on failure or when nothing has changed.
    /// </summary>
    public static void Upload(Action onComplete = null)
    {
        if (HasChanged)
        {
            Debug.Log("Uploading profile because it has changed");
            Backend.Instance.UpdateProfile(Profile.GetProfile().root, (bool ok) => {
                Debug.Log("Upload profile: " + ok);

                if (ok && HasChanged)
                {
                    ProfileHelper.HasChanged = false;
                    PlayerPrefs.Save();

                    if (onComplete != null)
                        onComplete();
                }
            });
        }
        else
        {
            Debug.Log("Not udpating profile because it has not changed");
        }
    }

    /// <summary>
    /// Skips the write when the stored value already Equals obj or both are null. isRootObject
    /// chooses profile.root over profile.profile.
    /// </summary>
    public static void SetObject(string key, object obj, bool isRootObject = true)
    {
        var profile = Profile.GetProfile();

        JsonObject objToPatch = isRootObject ? profile.root : profile.profile;

        if (objToPatch.ContainsKey(key))
        {
            var currentObj = objToPatch[key];
            if (currentObj == null && obj == null)
                return; // no change
            if (currentObj != null)
            {
                if (currentObj.Equals(obj))
                    return;
            }
        }

        ProfileHelper.HasChanged = true;
        objToPatch [key] = obj;

        if (OnProfileChanged != null)
            OnProfileChanged();
    }

    /// <summary>
    /// Keeps use counts in two parallel CloudPlayerPrefs lists and sets "car" to the highest count;
    /// on a tie the starting index wins. Example: keys [a, b] with counts [3, 1]; UseCar("b") gives
    /// [3, 2], and "car" stays "a".
    /// </summary>
    public static void UseCar(string car)
    {
        var list = CloudPlayerPrefs.Instance.GetStringList("profileFavouriteCarKeys");
        var usedList = CloudPlayerPrefs.Instance.GetIntList("profileFavouriteCarValues");

        var index = list.IndexOf(car);
        if (index >= 0)
        {
            usedList[index]++;
        }
        else
        {
            list.Add(car);
            usedList.Add(1);
            index = 0;
        }

        int topUsed = index;
        for (int i = 0; i < usedList.Count; i++)
        {
            if (usedList[i] > usedList[topUsed])
            {
                topUsed = i;
            }
        }

        SetObject("car", list[topUsed], false);

        CloudPlayerPrefs.Instance.SetStringList("profileFavouriteCarKeys", list);
        CloudPlayerPrefs.Instance.SetIntList("profileFavouriteCarValues", usedList);
    }

}
