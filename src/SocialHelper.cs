/*
 * Resolves a user id and fetches that user's profile picture. It looks in a local cache folder
 * first and otherwise asks the social platform, writing a fetched image to the cache for later
 * calls. Results arrive through callbacks, which receive null when no picture could be had.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public static class SocialHelper
{
	private static string GetPicturePath()
	{
		return Application.persistentDataPath + "/profilepics/social/";
	}

	public static string GetUserId()
	{
		// Without an authenticated social user, it falls back to the id stored under "social" in
		// the profile, or an empty string.
		if (Social.localUser.authenticated)
		{
			return Social.localUser.id;
		}
		else
		{
			return Profile.GetProfile().root.GetString("social", string.Empty);
		}
	}

	public static void LoadFromFilesystem(string path, Action<Texture2D> callback)
	{
		if (File.Exists(path))
		{
			// The 1x1 size is only a starting size; LoadImage resizes the texture to the decoded
			// image.
			Texture2D tex = new Texture2D(1, 1);
			if(tex.LoadImage(File.ReadAllBytes(path)))
			{
				callback(tex);
				return;
			}
		}
		// Reached when the file is missing or its bytes cannot be decoded.
		callback(null);
	}
		


	public static void GetProfilePicture(string userId, Action<Texture2D> callback)
	{
		if (!String.IsNullOrEmpty(userId))
		{
			string path = GetPicturePath();
			LoadFromFilesystem(path + userId, (Texture2D tex) => 
			{
				if (tex == null) {
					// Load profile pic from internet
					Social.LoadUsers(new string[]{ userId},
						(IUserProfile[] profiles) => {
							if (profiles != null && profiles.Length > 0)
							{
								Texture2D image = profiles[0].image;
								if (image != null)
								{
									
									Directory.CreateDirectory(path);
									// The cache file name is the raw user id with no extension,
									// matching the path read above.
									File.WriteAllBytes(path + userId, image.EncodeToPNG());
									Debug.Log("Saved profile pic to filesystem: " + userId);
								}
								// The image is handed on even when it is null.
								callback(image);
							}
							else
							{
								callback(null);
							}
						});
				}
				else
				{
					Debug.Log("Loaded profile pic from filesystem: " + userId);
					callback(tex);			
				}

			});
		}
		else
		{
			callback(null);
		}
	}
}
