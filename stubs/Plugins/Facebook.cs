// Stand-in for the Facebook SDK (Facebook.Unity): a plain sign-in service that stays logged out unless a test says so; not the vendor's SDK.
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity {
	public delegate void InitDelegate();
	public delegate void FacebookDelegate<T>(T result) where T : IResult;
	public enum HttpMethod { GET, POST, DELETE }

	public interface IResult {
		string Error { get; }
		string RawResult { get; }
		bool Cancelled { get; }
	}
	public interface ILoginResult : IResult { AccessToken AccessToken { get; } }
	public interface IGraphResult : IResult { Texture2D Texture { get; } }

	public class AccessToken {
		public static AccessToken CurrentAccessToken { get; internal set; }
		public string UserId { get; internal set; }
	}

	public static class FB {
		static string testUserId;
		// Test switch: the account the login dialog signs in as (null: the user cancels); setting it signs the current account out.
		public static string TestUserId { get { return testUserId; } set { testUserId = value; AccessToken.CurrentAccessToken = null; } }
		public static bool IsInitialized { get; private set; }
		public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

		public static void Init(InitDelegate onInitComplete) {
			IsInitialized = true;
			onInitComplete?.Invoke();
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback) {
			if (TestUserId != null) AccessToken.CurrentAccessToken = new AccessToken { UserId = TestUserId };
			callback?.Invoke(new Result { AccessToken = AccessToken.CurrentAccessToken, Cancelled = TestUserId == null });
		}

		// The stand-in's graph knows the signed-in user, no friends, and a blank picture for every user.
		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null) {
			var r = new Result();
			if (!IsLoggedIn) r.Error = "Not logged in";
			else if (query == "/me/friends") r.RawResult = "{\"data\":[]}";
			else if (query.EndsWith("/picture?type=large")) r.Texture = new Texture2D(200, 200);
			else r.Error = "No data for " + query;
			callback?.Invoke(r);
		}

		class Result : ILoginResult, IGraphResult {
			public string Error { get; set; }
			public string RawResult { get; set; }
			public bool Cancelled { get; set; }
			public AccessToken AccessToken { get; set; }
			public Texture2D Texture { get; set; }
		}
	}
}
