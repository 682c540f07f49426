// Stand-in for the Unity engine's Social API and UnityEngine.SocialPlatforms: a plain sign-in service that is signed out unless a test says so (plain .NET replacement; not the engine).
using System;
using System.Linq;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms {
	public interface IUserProfile {
		string id { get; }
		string userName { get; }
		Texture2D image { get; }
	}
	public interface ILocalUser : IUserProfile {
		bool authenticated { get; }
		IUserProfile[] friends { get; }
		void Authenticate(Action<bool> callback);
		void LoadFriends(Action<bool> callback);
	}
}

namespace UnityEngine {
	public static class Social {
		static string testUserId;
		// Test switch: the platform account that Authenticate signs in as (null: sign-in fails); setting it signs the current user out.
		public static string TestUserId { get { return testUserId; } set { testUserId = value; localUser = new LocalUser(); } }
		public static string TestUserName;
		public static ILocalUser localUser { get; private set; } = new LocalUser();

		// The platform stand-in has no pictures: profiles come back without an image.
		public static void LoadUsers(string[] userIds, Action<IUserProfile[]> callback) { callback(userIds.Select(id => (IUserProfile)new UserProfile { id = id }).ToArray()); }

		class UserProfile : IUserProfile {
			public string id { get; set; }
			public string userName { get; set; }
			public Texture2D image { get { return null; } }
		}
		class LocalUser : UserProfile, ILocalUser {
			public bool authenticated { get; private set; }
			public IUserProfile[] friends { get; private set; } = new IUserProfile[0];
			public void Authenticate(Action<bool> callback) {
				authenticated = TestUserId != null;
				id = authenticated ? TestUserId : "";
				userName = authenticated ? TestUserName : "";
				callback(authenticated);
			}
			public void LoadFriends(Action<bool> callback) { callback(authenticated); }
		}
	}
}
