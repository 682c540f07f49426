/*
 * Provides extension helpers that read typed values from a SimpleJson JsonObject with fallbacks,
 * create missing child objects, dump objects as tab-separated text and copy streams. The getters
 * return their default when the key is absent or holds null, so callers get no missing-key
 * exception from them.
 */
using System;
using SimpleJson;
using UnityEngine;
using System.IO;

public static class MyExtensions
{

	public static string GetString(this JsonObject obj, string key, string defaultVal = "")
	{
		// An empty string also falls back to the default.
		string result = defaultVal;
		if (obj.ContainsKey(key) &&
			obj[key] != null)
		{
			string str = obj[key].ToString();

			// If an empty string has been set, don't overwrite the default string
			if(!string.IsNullOrEmpty(str))
			{
				result = str;
			}
		}

		return result;
	}

	public static int GetInt(this JsonObject obj, string key, int defaultVal = 0)
	{
		// TryParse runs only when the key holds a non-null value; a failed parse sets result to 0,
		// so the code restores the default.
		int result = defaultVal;
		if (obj.ContainsKey(key) &&
			obj[key] != null &&
			!Int32.TryParse(obj[key].ToString(), out result))
		{
			Debug.LogError("Could not parse " + obj[key].ToString() + " to int");
			result = defaultVal;
		}

		return result;
	}

	public static float GetFloat(this JsonObject obj, string key, float defaultVal = 0)
	{
		// Works like GetInt; float.TryParse here uses the current culture's number format.
		float result = defaultVal;
		if (obj.ContainsKey(key) &&
			obj[key] != null &&
			!float.TryParse(obj[key].ToString(), out result))
		{
			Debug.LogError("Could not parse " + obj[key].ToString() + " to float");
			result = defaultVal;
		}

		return result;
	}

	/// <summary>
	/// Returns the existing child object, or stores and returns a new empty one; a value that is
	/// not a JsonObject fails the cast and is overwritten.
	/// </summary>
	public static JsonObject GetJson(this JsonObject obj, string key)
	{
		// Check if it doesn't exist first
		if (obj.ContainsKey(key) &&     // If it exists and not null
			obj[key] != null)
		{
			try     // Already exists
			{
			return (JsonObject)obj[key];
			}
			catch (Exception)
			{
			}
		}

		// It doesn't exist. Create one and return it
		JsonObject defaultVal = new JsonObject();
		obj[key] = defaultVal;
		return defaultVal;
	}

	/// <summary>
	/// Writes one key, a tab and the value per line; null values print as "null".
	/// </summary>
	public static string PrettyPrint(this JsonObject obj)
	{
		string s = string.Empty;
		foreach (string key in obj.Keys)
		{
			var val = obj[key];
			s += key + "\t" + (val == null ? "null" : val.ToString()) + "\n";
		}
		return s;
	}

	/// <summary>
	/// Copies in 2048-byte chunks until Read returns 0, leaves both streams open, and returns the
	/// number of bytes copied.
	/// </summary>
	public static long CopyTo(this Stream source, Stream destination)
	{
		byte[] buffer = new byte[2048];
		int bytesRead;
		long totalBytes = 0;
		while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
		{
			destination.Write(buffer, 0, bytesRead);
			totalBytes += bytesRead;
		}

		return totalBytes;
	}
}
