/*
 * Finds the Facebook user ID and loads profile pictures. A picture is read first from a per-user
 * file under persistent data; on a miss it is fetched from the Graph API, and a returned texture
 * is saved there as a PNG.
 */
using Facebook.Unity;
using System;
using System.IO;
using UnityEngine;

public static class FacebookHelper
{
	private static string GetPicturePath()
	{
		return Application.persistentDataPath + "/profilepics/fb/";
	}

	public static string GetUserId()
	{
		if (AccessToken.CurrentAccessToken != null)
		{
			return AccessToken.CurrentAccessToken.UserId;
		}
		// Without a current token, the ID comes from the saved profile, or an empty string if
		// none.
		return Profile.GetProfile().root.GetString("facebook", string.Empty);
	}

	public static void LoadFromFilesystem(string path, Action<Texture2D> callback)
	{
		if (File.Exists(path))
		{
			// LoadImage replaces this 1x1 placeholder with the decoded image size.
			Texture2D texture = new Texture2D(1, 1);
			if (texture.LoadImage(File.ReadAllBytes(path)))
			{
				callback(texture);
			}
			else
			{
				callback(null);
			}
		}
		else
		{
			callback(null);
		}
	}

	public static void GetProfilePicture(string userId, Action<Texture2D> callback)
	{
		if (!string.IsNullOrEmpty(userId))
		{
			string picturePath = GetPicturePath();
			LoadFromFilesystem(picturePath + userId, delegate(Texture2D tex)
			{
				if (tex == null)
				{
					FB.API("/" + userId + "/picture?type=large", HttpMethod.GET, delegate(IGraphResult result)
					{
						if (result.Texture != null)
						{
							Directory.CreateDirectory(picturePath);
							File.WriteAllBytes(picturePath + userId, result.Texture.EncodeToPNG());
							Debug.Log("Saved profile pic to filesystem: " + userId);
						}
						// The callback receives result.Texture whether or not it is null; only
						// non-null textures are cached.
						callback(result.Texture);
					}, null);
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
