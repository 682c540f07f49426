/*
 * Stores the player's data as one JSON object, kept in PlayerPrefs under "profileRoot", with one
 * shared instance that GetProfile loads lazily and Save replaces. It also loads profile pictures
 * as sprites, trying the Facebook id before the social id, and caches each successful result under
 * the two ids joined together. When no picture can be found, the callback receives null.
 */
using SimpleJson;
using System;
using System.Collections.Generic;
using UnityEngine;


public class Profile
{
	/// <summary>
	/// Shared instance returned by GetProfile; null means the next call reloads it from
	/// PlayerPrefs. Clear sets it to null and Save points it at the saving instance.
	/// </summary>
	private static Profile cachedProfile;
	
	public JsonObject root;

	#region property setters
	/// <summary>
	/// Reads and writes the "profile" sub-object of root; SetRoot uses it to carry that object over
	/// when root is replaced.
	/// </summary>
	public JsonObject profile { get { return root.GetJson("profile"); } set { root["profile"] = value; } }
	#endregion

	public Profile(JsonObject json)
	{
		// A null argument gives an empty object, so the getters fall back to their defaults.
		if (json == null)
		{
			root = new JsonObject();
		}
		else
		{
			root = json;
		}
	}

	/// <summary>
	/// Only successful loads are stored, so a failed lookup is tried again on the next call.
	/// </summary>
	private static Dictionary<string, Sprite> ProfilePictureCache = new Dictionary<string, Sprite>();

	public static void GetProfilePic(Action<Sprite> callback)
	{
		// Missing ids become empty strings, which the overload below treats as absent.
		string fbid = GetProfile().root.GetString("facebook", string.Empty);
		string social = GetProfile().root.GetString("social", string.Empty);
		GetProfilePic(fbid, social, callback);
	}

	private static Sprite CreateSprite(Texture2D tex)
	{
		// Uses the full texture with a centered pivot.
		return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
	}

	public static void GetProfilePic(string fb, string social, Action<Sprite> callback)
	{
		// For example, fb "123" and social "" give the key "123"; two empty ids give an empty key
		// and a null callback without any request.
		string cacheKey = fb + social;

		if (cacheKey.Length > 0)
		{
			if (ProfilePictureCache.ContainsKey(cacheKey))
			{
				Debug.Log("Loading profile pic from cache");
				callback(ProfilePictureCache[cacheKey]);
			}
			else
			{
				Debug.Log("Trying to get profile pic with fb: " + fb + ", social: " + social);
				if (!string.IsNullOrEmpty(fb))
				{
					FacebookHelper.GetProfilePicture(fb, delegate(Texture2D tex)
					{
						if (tex != null)
						{
							Sprite sprite = CreateSprite(tex);
							ProfilePictureCache[cacheKey] = sprite;
							callback(sprite);
						}
						else
						{
							// Falls back to the social id when the Facebook request returns no
							// texture.
							if (!string.IsNullOrEmpty(social))
							{
								SocialHelper.GetProfilePicture(social, delegate(Texture2D socialTex)
								{
									if (socialTex != null)
									{
										Sprite sprite = CreateSprite(socialTex);
										ProfilePictureCache[cacheKey] = sprite;
										callback(sprite);
									}
									else
									{
										callback(null);
									}
								});
							}
							else
							{
								callback(null);
							}
						}
					});
				}
				else if (!string.IsNullOrEmpty(social))
				{
					// Only a social id is available here.
					SocialHelper.GetProfilePicture(social, delegate(Texture2D socialTex)
					{
						if (socialTex != null)
						{
							Sprite sprite = CreateSprite(socialTex);
							ProfilePictureCache[cacheKey] = sprite;
							callback(sprite);
						}
						else
						{
							callback(null);
						}
					});
				}
				else
				{
					callback(null);
				}
			}
		}
		else
		{
			callback(null);
		}
	}

	public static Profile GetProfile()
	{
		if (cachedProfile == null)
		{
			// The default "{ }" yields an empty profile, and unreadable JSON is replaced by an
			// empty profile in the catch block.
			string json = PlayerPrefs.GetString("profileRoot", "{ }");

			try
			{
				cachedProfile = new Profile(SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(json));
			}
			catch (Exception)
			{
				cachedProfile = new Profile(null);
			}
		}
		
		return cachedProfile;
	}

	public static void Clear()
	{
		cachedProfile = null;
	}

	public void SetRoot(JsonObject root, bool keepProfile)
	{
		// Taken before root is replaced, because the getter reads from the current root.
		JsonObject profileStore = this.profile;

		this.root = root;

		if (keepProfile)
		{
			// Overwrites any "profile" the new root carries; nothing is written to PlayerPrefs
			// until Save.
			this.profile = profileStore;
		}

		Debug.Log("Set profile (keep: " + (keepProfile ? "yes" : "no") + "): " + root.ToString());
	}

	public string GetUsername()
	{
		// Returns "Player" when no username is stored.
		return root.GetString("username", "Player");
	}

	public void Save()
	{
		// Makes this the shared instance, so later GetProfile calls return the saved data without
		// reloading.
		cachedProfile = this;

		PlayerPrefs.SetString("profileRoot", root.ToString());
	}
}
