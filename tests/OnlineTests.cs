/*
 * Tests the game's online paths end to end against a BackendServer on loopback. Each test starts
 * the server, boots the game through GameSetup.Build pointed at it, and polls Wait until the
 * asynchronous callbacks land. Boot resets engine state and gives each start its own save folder
 * unless one is passed, so passing an earlier folder back acts as a restart of the same install.
 * Result and Ok turn callback-style requests into values by waiting for their callback. Dispose
 * stops any started server and clears the static Facebook test user so the next test starts signed
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Facebook.Unity;
using SimpleJson;
using UnityEngine;
using Xunit;

// The online jobs through the start (GameSetup.Build) against the backend stand-in on a free loopback port.
public class OnlineTests : GameTest
{
	/// <summary>
	/// Chosen when the instance is built, so a server started after Boot, as in the queued-post
	/// test, still listens where the game already points.
	/// </summary>
	readonly int port = BackendServer.FreePort();
	BackendServer server;

	/// <summary>
	/// server is null when the test never called StartServer, hence the null-conditional stop.
	/// </summary>
	public override void Dispose() {
		base.Dispose();
		server?.Stop();
		// FB.TestUserId is static, so a signed-in user left here would carry into the next test.
		FB.TestUserId = null;
	}

	void StartServer() {
		server = new BackendServer();
		server.Start(port);
	}

	// A start of the game; a new save folder is a phone where it was just installed.
	void Boot(string device = null, string folder = null) {
		Engine.Reset();
		// A fresh folder is a GUID without dashes under the temp path, so no two boots share saved
		// files unless the caller passes one in.
		Application.persistentDataPath = folder ?? Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Profile.Clear();
		// Written before Build so the started backend reports this device id, which the restart
		// and Facebook tests check through myDevice.
		if (device != null)
			PlayerPrefs.SetString("backend_device", device);
		GameSetup.Build("http://127.0.0.1:" + port);
	}

	void BootAndLogin(string device = null) {
		Boot(device);
		// Waits both for login and for no pending profile change, so the profile upload has
		// finished before the test goes on.
		Assert.True(Wait(() => Backend.HasLoggedIn && !ProfileHelper.HasChanged));
	}

	/// <summary>
	/// null means the callback has not run yet, so a request whose callback passes null fails this
	/// wait rather than returning.
	/// </summary>
	static T Result<T>(Action<Action<T>> request) where T : class {
		T result = null;
		request(r => result = r);
		Assert.True(Wait(() => result != null));
		return result;
	}

	/// <summary>
	/// The nullable keeps a callback with false apart from one that never came.
	/// </summary>
	static bool Ok(Action<Action<bool>> request) {
		bool? ok = null;
		request(r => ok = r);
		Assert.True(Wait(() => ok != null));
		return ok.Value;
	}

	static List<Highscore> Scores(string level) {
		// Fails through Result's wait if the callback never arrives or arrives with null.
		return Result<List<Highscore>>(cb => HighscoreHelper.FetchHighscores(level, "", 1, 100, 0, cb, true));
	}

	static HighscoreHelper.PostScoreCacheItem Run(string level, float time, int car, int skin, byte[] ghost) {
		// Builds a posted run: the car name comes from GameSetup.CarNames by index, the skin is
		// that name plus "_" and the skin number, the upgrades are 32 zero bytes and the ghost is
		// base64. The last argument is car + 1, so car 1 gives the filterData 2 and the car
		// "2.Buggy" that the time-trial test reads back.
		var meta = new JsonObject { ["car"] = GameSetup.CarNames[car], ["skin"] = GameSetup.CarNames[car] + "_" + skin, ["upgrades"] = Convert.ToBase64String(new byte[32]), ["ghost"] = Convert.ToBase64String(ghost) };
		return new HighscoreHelper.PostScoreCacheItem(level, time, meta, car + 1);
	}

	[Fact]
	public void StartupLogsInAndTheServerHoldsTheUploadedProfile() {
		StartServer();
		BootAndLogin();
		// The uploaded car sits two levels down, under profile and then profile again.
		var json = Result<Backend.JsonResponse>(cb => Backend.Instance.GetPlayerProfile(Backend.Instance.myDevice, cb)).json;
		Assert.Equal("1.Mini", ((JsonObject)((JsonObject)json["profile"])["profile"])["car"]);
		// The daily challenge is fetched during startup, and its level has to be one the game
		// knows.
		Assert.True(Wait(() => DailyChallengeHelper.Instance.FetchCompleted));
		Assert.Contains(DailyChallengeHelper.Instance.LevelName, GameSetup.LevelNames);
	}

	[Fact]
	public void RestartKeepsTheDeviceAndTheLocalSave() {
		StartServer();
		BootAndLogin("phone-A");
		CloudPlayerPrefs.Instance.SetInt("coins", 42);
		CloudPlayerPrefs.Instance.Save();
		Application.Quit();

		// No device is passed here, so "phone-A" has to come back from what the first start left
		// behind.
		Boot(folder: Application.persistentDataPath);
		Assert.True(Wait(() => Backend.Instance != null));
		Assert.Equal("phone-A", Backend.Instance.myDevice);
		Assert.Equal(42, CloudPlayerPrefs.Instance.GetInt("coins"));
	}

	[Fact]
	public void CloudSaveComesBackIntoAFreshStartAndOnlyANewerCopyIsLoaded() {
		StartServer();
		BootAndLogin();
		var prefs = CloudPlayerPrefs.Instance;
		prefs.SetInt("coins", 1234);
		prefs.SetStringList("cars", new List<string> { "1.Mini", "3.Muscle" });
		Assert.True(Ok(prefs.SaveToBackend));
		// The server's copy is the one this save just made: not newer, so the local change stays.
		prefs.SetInt("coins", 9);
		Assert.True(Ok(prefs.LoadFromBackend));
		Assert.Equal(9, prefs.GetInt("coins"));

		// A new save folder, so 1234 and the car list can only reach this start through the cloud
		// load.
		BootAndLogin();
		Assert.True(Wait(() => CloudPlayerPrefs.Instance.GetInt("coins") == 1234));
		Assert.Equal(new List<string> { "1.Mini", "3.Muscle" }, CloudPlayerPrefs.Instance.GetStringList("cars"));
	}

	[Fact]
	public void ACloudSaveCutOffPartWayFailsToLoadAndKeepsTheLocalData() {
		StartServer();
		BootAndLogin();
		var prefs = CloudPlayerPrefs.Instance;
		byte[] bytes = prefs.CreateBytes();
		// The server accepts the save with its last byte dropped; only the load has to reject it.
		Assert.True(Result<Backend.JsonResponse>(cb => Backend.Instance.Save(bytes.Take(bytes.Length - 1).ToArray(), 5, new JsonObject(), cb)).success);
		prefs.SetInt("coins", 1234);
		// The load reports failure, and the value set after the upload is left in place.
		Assert.False(Ok(prefs.LoadFromBackend));
		Assert.Equal(1234, prefs.GetInt("coins"));
	}

	// A phone shows the chest of its own older save, then the start's cloud load brings another install's newer one.
	[Fact]
	public void ANewerCloudSaveReplacesTheChestReadBeforeTheLoad() {
		StartServer();
		BootAndLogin();
		CloudPlayerPrefs.Instance.SetJson("raceChest", new JsonObject { ["chestType"] = 1 });
		Assert.True(Ok(CloudPlayerPrefs.Instance.SaveToBackend));
		// Kept so the first install can be started again later.
		string first = Application.persistentDataPath;
		BootAndLogin();
		// The second install loads the first one's save (version 1); its own save below makes
		// version 2.
		Assert.True(Wait(() => CloudPlayerPrefs.Instance.GetInt("version") == 1));
		CloudPlayerPrefs.Instance.SetJson("raceChest", new JsonObject { ["chestType"] = 2 });
		Assert.True(Ok(CloudPlayerPrefs.Instance.SaveToBackend));

		// Before login the first install shows its local chest 1; the startup cloud load then
		// replaces it with the newer chest 2.
		Boot(folder: first);
		Assert.Equal("1", CloudPlayerPrefs.Instance.GetJson("raceChest")["chestType"].ToString());
		Assert.True(Wait(() => Backend.HasLoggedIn && CloudPlayerPrefs.Instance.GetInt("version") == 2));
		Assert.Equal("2", CloudPlayerPrefs.Instance.GetJson("raceChest")["chestType"].ToString());
	}

	[Fact]
	public void PostedTimeTrialScoreComesBackInTheListAndAsTheGhost() {
		StartServer();
		BootAndLogin();
		byte[] ghost = { 1, 2, 3, 4, 5 };
		// Car 1, skin 1, 61.5 s on Level2; the best time is also kept locally.
		Assert.True(Result<Backend.JsonResponse>(cb => HighscoreHelper.PostScore(Run("Level2", 61.5f, 1, 1, ghost), cb)).success);
		Assert.Equal(61.5f, HighscoreHelper.GetBestTime("Level2"));

		var mine = Assert.Single(Scores("Level2"));
		Assert.Equal(61.5f, mine.score);
		// filterData is the car + 1 that Run passed.
		Assert.Equal(2, mine.filterData);
		var json = Result<Backend.JsonResponse>(cb => Backend.Instance.GetGhostScore("Level2", cb)).json;
		var best = new Highscore((JsonObject)json["score"]);
		Assert.Equal(ghost, best.metadata.ghost);
		Assert.Equal("2.Buggy", best.metadata.car);
		Assert.Equal(1, best.metadata.skin);
	}

	[Fact]
	public void PostMadeWhileTheServerIsDownWaitsInTheQueueAndGoesOutOnTheNextLogin() {
		// No server yet, so only the backend's creation is awaited, not a login.
		Boot();
		Assert.True(Wait(() => Backend.Instance != null));
		// The failed post is kept in the local queue instead of being dropped.
		Assert.False(Result<Backend.JsonResponse>(cb => HighscoreHelper.PostScore(Run("Level1", 55f, 0, 0, new byte[] { 9 }), cb)).success);
		Assert.Single(HighscoreHelper.GetPostScoreCache());
		Assert.False(Backend.HasLoggedIn);

		// The server comes up on the port reserved at construction; the game's next login sends
		// the queued post and empties the queue.
		StartServer();
		Assert.True(Wait(() => Backend.HasLoggedIn && HighscoreHelper.GetPostScoreCache().Count == 0));
		Assert.Equal(55f, Assert.Single(Scores("Level1")).score);
	}

	[Fact]
	public void FacebookLoginOnAnotherPhoneSwitchesToTheLinkedAccountAndSyncsFriends() {
		StartServer();
		BootAndLogin("phone-A");
		// With a test user id set, the Facebook login succeeds as "fb-1" and links it to phone-A's
		// account.
		FB.TestUserId = "fb-1";
		Assert.True(Ok(cb => StartupHelper.Instance.FacebookLogin(cb)));
		CloudPlayerPrefs.Instance.SetInt("coins", 777);
		Assert.True(Ok(CloudPlayerPrefs.Instance.SaveToBackend));

		// Another device with a fresh folder, so its own data starts empty.
		BootAndLogin("phone-B");
		Assert.Equal("phone-B", Backend.Instance.myDevice);
		FB.TestUserId = "fb-1";
		// Called without a callback; the PlayerPrefs flags below show that the first Facebook
		// login and the friend sync ran.
		StartupHelper.Instance.FacebookLogin();
		Assert.True(Wait(() => PlayerPrefs.GetInt("first_fb_login", 1) == 0 && PlayerPrefs.GetString("friendCache") != ""));
		// 777 is only on the account linked to "fb-1", so seeing it means the switch happened.
		Assert.True(Wait(() => CloudPlayerPrefs.Instance.GetInt("coins") == 777));
	}

	[Fact]
	public void ProfilePictureComesFromThePlatformThenFromMemoryAndTheDiskCache() {
		// No server is started; the picture comes only through the platform.
		FB.TestUserId = "fb-7";
		FB.LogInWithReadPermissions(new[] { "user_friends" }, null);
		Sprite first = null, again = null;
		Profile.GetProfilePic("fb-7", "", s => first = s);
		Profile.GetProfilePic("fb-7", "", s => again = s);
		// No Wait here: both callbacks have to have run by the time the calls return.
		Assert.Equal(200, first.rect.width);
		// The same Sprite instance means the second request was served from memory.
		Assert.Same(first, again);
		// Signed out, the platform gives nothing: the picture saved on the first fetch comes from the disk.
		FB.TestUserId = null;
		Texture2D disk = null;
		FacebookHelper.GetProfilePicture("fb-7", t => disk = t);
		Assert.Equal(200, disk.width);
	}

	[Fact]
	public void RequestThatGetsNoAnswerTimesOutAndCallsBackNullOnce() {
		// The listener accepts connections on a free port but never answers.
		using var silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		Boot();
		Assert.True(Wait(() => HttpHelper.Instance != null));
		int calls = 0;
		var got = new JsonObject();
		// got starts non-null, so Assert.Null below shows the callback was given null.
		HttpHelper.Instance.WebRequestJson("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/login", null, new Dictionary<string, string>(), json => { calls++; got = json; }, 1);
		Assert.True(Wait(() => calls > 0, 10));
		Assert.Null(got);
		// A condition that never holds just lets time run on, so a second, late callback would be
		// counted.
		Wait(() => false, 1);
		Assert.Equal(1, calls);
	}

	// The first attempt is answered after 7 s, when its retry has started (timeout 5 s, then 1 s); the retry after 2 s.
	[Fact]
	public void ATimedOutAttemptThatAnswersLateGivesWayToItsRetry() {
		// asked numbers the requests in arrival order.
		int slowPort = BackendServer.FreePort(), asked = 0;
		using var slow = new HttpListener();
		slow.Prefixes.Add("http://127.0.0.1:" + slowPort + "/");
		slow.Start();
		// Each answer is delayed on its own task, so the loop is free to accept the retry while
		// the first request still waits.
		Task.Run(async () => {
			while (slow.IsListening) {
				var ctx = await slow.GetContextAsync();
				int attempt = ++asked;
				// The first attempt is answered after 7000 ms, any later one after 2000 ms; the
				// body carries its attempt number.
				_ = Task.Delay(attempt == 1 ? 7000 : 2000).ContinueWith(_ => {
					byte[] body = Encoding.UTF8.GetBytes("{\"attempt\":" + attempt + "}");
					ctx.Response.OutputStream.Write(body, 0, body.Length);
					ctx.Response.Close();
				});
			}
		});
		Boot();
		Assert.True(Wait(() => HttpHelper.Instance != null));
		int calls = 0;
		JsonObject got = null;
		HttpHelper.Instance.WebRequestJson("http://127.0.0.1:" + slowPort + "/login", null, new Dictionary<string, string>(), json => { calls++; got = json; });
		Assert.True(Wait(() => calls > 0, 15));
		// The first attempt's late answer comes while the retry is still out; ending with attempt
		// 2 and one call shows it was dropped.
		Wait(() => false, 2.5);
		Assert.Equal(1, calls);
		Assert.Equal("2", got["attempt"].ToString());
	}
}
