/*
 * Sends the game's requests to an HTTP backend and wraps each JSON reply in a JsonResponse. Awake
 * picks the device id once. Every request then goes through RequestJSON, which builds a login
 * header from that id, a timestamp and an MD5 hash, adds a request_hash for any parameters, and
 * hands the call to HttpHelper with a URL cleaned up by BackendURL. Most public methods only build
 * an endpoint path and parameters and pass the caller's callback through. Login, Load, LoadShared
 * and FetchAccounts also read the reply: Login fills the profile and the static login flags, and
 * Load checks the cloud save version before it fetches and decompresses the binary save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJson;
using System.Text;

public class Backend : MonoBehaviour
{
    /// <summary>
    /// Wraps one backend reply; success is true only when the reply's status reads ok, and any
    /// unsuccessful reply is logged with its message.
    /// </summary>
    public class JsonResponse
    {
        public JsonObject json;
        public bool success;
        public String message;

        /// <summary>
        /// A null response, or a status that can't be read, throws inside the try and leaves
        /// success false; message stays null when the reply has no message key.
        /// </summary>
        public JsonResponse(JsonObject response)
        {
            json = response;

            try
            {
                if (response.ContainsKey("message"))
                    message = response["message"].ToString();

                success = response["status"].ToString() == "ok";
            }
            catch (Exception)
            {
                success = false;
            }

            if (!success)
                Debug.LogError(message);
        }

        public override string ToString()
        {
            return json != null ? json.ToString() : "null";
        }
    }

    /// <summary>
    /// One entry of the list FetchAccounts builds; a field missing from the reply becomes an empty
    /// string.
    /// </summary>
    public class Account
    {
        public string username;
        public string device;
    }

    /// <summary>
    /// When this is set in the inspector, Awake uses a fresh random id on each run instead of the
    /// stored or hardware id, and does not store it.
    /// </summary>
    public bool UseTestDeviceID = false;
    /// <summary>
    /// Raised by Login after every attempt, before the caller's own callback, with whether the
    /// profile was loaded.
    /// </summary>
    public static event Action<bool> OnLogin;
    /// <summary>
    /// Raised by UpdateProfile after a successful reply, with the object that was sent rather than
    /// anything the server returned.
    /// </summary>
    public static event Action<JsonObject> OnProfileUpdated;

    public string URL = "http://localhost:8080";
    public string WebFacebooLoginURL = "https://backend.example/skidstorm/fblogin/";
    /// <summary>
    /// Appended last to the text hashed in GetLoginJson and in RequestJSON.
    /// </summary>
    public string requestSalt = "REQUEST_SALT_PLACEHOLDER";
    /// <summary>
    /// Used only by OpenWebFacebookLogin, which appends it to the device id before hashing.
    /// </summary>
    public string webFacebookSalt = "WEB_FACEBOOK_SALT_PLACEHOLDER";

    public static bool HasLoggedIn { get; private set; }

    /// <summary>
    /// Login sets these when the server answers too old version or you are banned; nothing in this
    /// class sets them back to false.
    /// </summary>
    public static bool IsOldVersion { get; private set; }
    public static bool IsBanned { get; private set; }

    /// <summary>
    /// Assigned in Start, not Awake, so it is still null for code that runs in another object's
    /// Awake.
    /// </summary>
    public static Backend Instance { get; private set; }

    /// <summary>
    /// Chosen in Awake and changed only by SetOverridedDevice; this is the device value sent in
    /// every login header.
    /// </summary>
    public string myDevice { get; private set; }

    /// <summary>
    /// Stored under backend_device so that later runs read it back in Awake, unless UseTestDeviceID
    /// is on.
    /// </summary>
    public void SetOverridedDevice(string dev)
    {
        myDevice = dev;
        PlayerPrefs.SetString("backend_device", dev);
        PlayerPrefs.Save();

        Debug.Log("SetOverridedDevice " + dev);
    }

    /// <summary>
    /// True whenever the id in use is not the hardware id, whether it came from a test id, the
    /// stored override or SetOverridedDevice.
    /// </summary>
    public bool IsOverridedDevice()
    {
        return myDevice != SystemInfo.deviceUniqueIdentifier;
    }

    /// <summary>
    /// Picks the device id in this order: a random test id when UseTestDeviceID is set, else a
    /// non-empty stored backend_device value, else the hardware id.
    /// </summary>
    void Awake()
    {
        var editorDevice = PlayerPrefs.GetString("backend_device", string.Empty);

        myDevice = SystemInfo.deviceUniqueIdentifier;

        if (UseTestDeviceID)
        {
            Debug.Log("Using test device id!");
            myDevice = "client_test" + Utils.GetRandomString(20);
        }
        else if (!String.IsNullOrEmpty(editorDevice))
        {
            myDevice = editorDevice;
        }

        if (myDevice != SystemInfo.deviceUniqueIdentifier)
        {
            Debug.Log("Override backend device, using " + myDevice + " instead of " + SystemInfo.deviceUniqueIdentifier);
        }
    }

    void Start()
    {
        Instance = this;

        HasLoggedIn = false;

        // Keeps this object across scene loads, so Instance stays valid after the first scene.
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Builds the login header body. The hash covers the device, the platform number and the
    /// timestamp joined as text, then the salt. For example, device dev1 on platform 11 at
    /// timestamp 1000 hashes dev1111000 followed by the salt.
    /// </summary>
    private JsonObject GetLoginJson()
    {
        int platform = (int)Application.platform;
        long timestamp = Utils.Timestamp();
        var hash = Utils.MD5(myDevice + platform + timestamp + requestSalt);

        JsonObject login = new JsonObject();
        login["device"] = myDevice;
        login["platform"] = platform;
        login["timestamp"] = timestamp;
        login["version"] = Application.version;
        login["hash"] = hash;

        return login;
    }

    private string BackendURL(string path)
    {
        var url = URL + path;

        url = url.Replace("//", "/");
        url = url.Replace(":/", "://");

        if (url.EndsWith("/"))
        {
            url = url.Substring(0, url.Length - 1);
        }

        return url;
    }


    /// <summary>
    /// When parameters are given, they are hashed into login.request_hash and also sent: as a json
    /// form field when a form is given, otherwise as the UTF-8 request body. With neither, the
    /// request has no body; maxTries is handed to HttpHelper unchanged.
    /// </summary>
    public void RequestJSON(string url, JsonObject parameters, Action<JsonResponse> callback, WWWForm form = null, int maxTries = 3)
    {
        var login = GetLoginJson();

        if (parameters != null)
        {
            // The hash is taken from the same parameters.ToString() text that the branches below
            // send.
            login["request_hash"] = Utils.MD5(parameters.ToString() + requestSalt);
        }

        var headers = new Dictionary<string, String>();
        headers["login"] = login.ToString();

        if (form != null)
        {
            if (parameters != null)
            {
                form.AddField("json", parameters.ToString());
            }

            // The form's own Content-Type header is copied so that the request declares the form's
            // encoding.
            headers["content-type"] = form.headers["Content-Type"];

            HttpHelper.Instance.WebRequestJson(BackendURL(url), form.data, headers,
                                                (JsonObject json) => callback(new JsonResponse(json)), maxTries);
        }
        else if (parameters != null)
        {
            var json = System.Text.Encoding.UTF8.GetBytes(parameters.ToString());

            HttpHelper.Instance.WebRequestJson(BackendURL(url), json, headers,
                                                (JsonObject resp) => callback(new JsonResponse(resp)), maxTries);
        }
        else
        {
            HttpHelper.Instance.WebRequestJson(BackendURL(url), null, headers,
                                                (JsonObject json) => callback(new JsonResponse(json)), maxTries);
        }
    }

    public void Login(Action<bool> callback)
    {
        Debug.Log("Login with " + myDevice);
        // Cleared before the request, so it is false while the login is pending and stays false on
        // any failure.
        HasLoggedIn = false;


        // Passes 0 as maxTries, where the other calls keep the default of 3.
        RequestJSON("/login", null, (JsonResponse json) =>
        {
            bool loginSucceed = false;
            try
            {
                if (json.success)
                {
                    // A reply with no player object, or one that isn't an object, throws here and
                    // is caught below, leaving loginSucceed false.
                    JsonObject profile = (JsonObject)json.json["player"];
                    Profile.GetProfile().SetRoot(profile, ProfileHelper.HasChanged);
                    loginSucceed = true;
                    HasLoggedIn = true;
                }
                else if (json.message == "too old version")
                    IsOldVersion = true;
                else if (json.message == "you are banned")
                    IsBanned = true;
            }
            catch (Exception)
            {
                Debug.LogError(json.ToString());
            }

            // OnLogin and the callback run on every reply, including failed replies and ones that
            // threw.
            if (OnLogin != null)
                OnLogin(loginSucceed);

            if (callback != null)
                callback(loginSucceed);
        }, null, 0);
    }

    /// <summary>
    /// The score, filter and metadata travel as parameters, so this call carries a request_hash.
    /// </summary>
    public void PostHighScore(string leaderboardName, float score, JsonObject metadata, int filterData, Action<JsonResponse> callback)
    {
        JsonObject scoreObject = new JsonObject();
        scoreObject["score"] = score;
        scoreObject["filter"] = filterData;
        scoreObject["metadata"] = metadata;

        RequestJSON("/highscores/post/" + leaderboardName, scoreObject, callback);
    }

    public void UpdateProfile(JsonObject profile, Action<bool> callback)
    {
        // The callback runs before OnProfileUpdated, and it gets false when the reply fails.
        RequestJSON("/profile/update/", profile, (JsonResponse json) =>
        {
            if (callback != null)
                callback(json.success);

            if (json.success && OnProfileUpdated != null)
            {
                OnProfileUpdated(profile);
            }

        });
    }

    public void UpdateFriends(JsonObject friends, Action<bool> callback)
    {
        JsonObject param = new JsonObject();
        param["friends"] = friends;

        RequestJSON("/friends/update/", param, (JsonResponse json) =>
        {
            if (callback != null)
                callback(json.success);
        });
    }

    public void GetHighscores(string leaderboardName, string country, int rangeStart, int scoreCount, int filterData, Action<JsonResponse> callback)
    {
        if (String.IsNullOrEmpty(country))
            country = "ALL";

        // Builds an inclusive range: rangeStart 10 with scoreCount 5 gives 10-14. An empty country
        // becomes ALL, so with filter 0 the path ends in ALL-0/10-14.
        string range = rangeStart.ToString() + "-" + (rangeStart + scoreCount - 1);
        string url = "/highscores/list/" + leaderboardName + "/" + country + "-" + filterData + "/" + range;
        RequestJSON(url, null, callback);
    }

    public void GetFriendScores(string leaderboardName, Action<JsonResponse> callback)
    {
        string url = "/highscores/list/friends/" + leaderboardName;
        RequestJSON(url, null, callback);
    }

    public void GetMetadata(int highscoreID, Action<JsonResponse> callback)
    {
        string url = "/highscores/metadata/" + highscoreID;
        RequestJSON(url, null, callback);
    }

    public void GetGhostScore(string leaderboardName, Action<JsonResponse> callback)
    {
        string url = "/highscores/ghost/" + leaderboardName;
        RequestJSON(url, null, callback);
    }

    public void GetPlayerHighscore(string leaderboardName, string playerID, Action<JsonResponse> callback)
    {
        string url = "/highscores/show/" + leaderboardName + "/" + playerID;
        RequestJSON(url, null, callback);
    }

    /// <summary>
    /// The save bytes are compressed and sent as the binary save form field, while version and log
    /// go in the json field that RequestJSON adds and hashes.
    /// </summary>
    public void Save(byte[] data, int version, JsonObject log, Action<JsonResponse> callback)
    {
        JsonObject versionObj = new JsonObject();
        versionObj["version"] = version;
        versionObj["log"] = log;

        WWWForm form = new WWWForm();
        form.AddBinaryData("save", CLZF2.Compress(data));

        RequestJSON("/save", versionObj, callback, form);
    }

    /// <summary>
    /// Sends no parameters, so the request carries only the compressed save field and no
    /// request_hash.
    /// </summary>
    public void SaveShared(byte[] data, Action<JsonResponse> callback)
    {
        WWWForm form = new WWWForm();
        form.AddBinaryData("save", CLZF2.Compress(data));

        RequestJSON("/save/shared", null, callback, form);
    }

    /// <summary>
    /// success is false when a step fails; data stays null when Load finds no newer version to
    /// download.
    /// </summary>
    public class LoadResult
    {
        public bool success;
        public int version;
        public byte[] data;
    }

    /// <summary>
    /// Calls HttpHelper directly instead of RequestJSON, so this request carries no login header;
    /// the reply body is the compressed binary itself.
    /// </summary>
    public void LoadShared(Action<LoadResult> callback)
    {
        var httpHelper = HttpHelper.Instance;
        var url = BackendURL("/load/shared");
        var headers = new Dictionary<string, String>();
        headers.Add("content-type", "application/json");

        httpHelper.WebRequest(url, null, headers, (WWW www) =>
        {
            LoadResult result = new LoadResult();

            // A null WWW, or bytes that fail to decompress, give a result with success false and
            // no data.
            if (www != null)
            {
                byte[] bytes = www.bytes;
                try
                {
                    bytes = CLZF2.Decompress(www.bytes);
                    result.data = bytes;
                    result.success = true;
                    callback(result);
                }
                catch (Exception)
                {
                    callback(result);
                }
            }
            else
            {
                callback(result);
            }
        });
    }


    /// <summary>
    /// Works in two steps: /load returns the save's metadata, and /load/binary is fetched only when
    /// that version is above minVersion. With minVersion 4, a server version of 4 reports success
    /// without data, while 5 downloads and decompresses the save.
    /// </summary>
    public void Load(int minVersion, Action<LoadResult> callback)
    {
        LoadResult result = new LoadResult();

        RequestJSON("/load", null, (JsonResponse response) =>
        {
            if (response.success == false)
            {
                callback(result);
            }
            else if (response.json.ContainsKey("save"))
            {

                JsonObject json = (JsonObject)response.json["save"];
                result.version = int.Parse(json["version"].ToString());

                if (result.version <= minVersion)
                {
                    result.success = true;
                    callback(result);
                }
                else
                {

                    // The binary download uses a fresh login header but no request_hash, since it
                    // sends no parameters.
                    var login = GetLoginJson();
                    var headers = new Dictionary<string, String>();
                    headers["login"] = login.ToString();
                    headers["content-type"] = "application/json";

                    HttpHelper.Instance.WebRequest(BackendURL("/load/binary"), null, headers, (WWW www) =>
                    {
                        if (www != null)
                        {
                            byte[] bytes = www.bytes;
                            try
                            {
                                bytes = CLZF2.Decompress(www.bytes);
                                result.data = bytes;
                                result.success = true;
                                callback(result);
                            }
                            catch (Exception)
                            {
                                Debug.LogError("CLZF2 decompression failed");
                                callback(result);
                            }
                        }
                        else
                        {
                            Debug.LogError("www is null");
                            callback(result);
                        }
                    });
                }
            }
            else
            {
                // No save on the server counts as success, with empty data and version 0.
                Debug.Log("No cloud save found");
                result.success = true;
                result.data = new byte[0];
                callback(result);
            }
        });
    }

    public void GetFriends(Action<JsonResponse> callback)
    {
        RequestJSON("/friends", null, callback);
    }

    public void StartRankedGame(string game_id, Action<JsonResponse> callback)
    {
        JsonObject parameters = new JsonObject();
        parameters["game_id"] = game_id;

        RequestJSON("/game/start", parameters, callback);
    }

    public void EndRankedGame(string game_id, float score, Action<JsonResponse> callback)
    {
        JsonObject scoreObject = new JsonObject();
        scoreObject["score"] = score;
        scoreObject["game_id"] = game_id;

        RequestJSON("/game/end", scoreObject, callback);
    }

    public void GetRankings(String range, String country, Action<JsonResponse> callback)
    {
        var url = String.Format("/rank/list/{0}/{1}", range, country);
        RequestJSON(url, null, callback);
    }

    public void GetPlayerProfile(string device, Action<JsonResponse> callback)
    {
        string url = "/profile/" + device;
        RequestJSON(url, null, callback);
    }

    public void GetCoupon(string id, Action<JsonResponse> callback)
    {
        string url = "/coupon/" + id;
        RequestJSON(url, null, callback);
    }


    public void GetAccounts(string id, Action<JsonResponse> callback)
    {
        string url = "/accounts/" + id;
        RequestJSON(url, null, callback);
    }

    /// <summary>
    /// Turns the accounts array into Account objects; a missing or malformed array makes the
    /// callback get null instead of a list.
    /// </summary>
    public void FetchAccounts(string id, Action<List<Account>> callback)
    {
        Debug.Log("FetchAccounts: " + id);
        var accounts = new List<Account>();

        GetAccounts(id, (JsonResponse json) =>
        {
            try
            {
                JsonArray accountArray = (JsonArray)json.json["accounts"];

                foreach (JsonObject item in accountArray)
                {
                    Account account = new Account();
                    account.device = item.GetString("device", string.Empty);
                    account.username = item.GetString("username", string.Empty);
                    accounts.Add(account);
                }

                callback(accounts);
            }
            catch (Exception)
            {
                callback(null);
            }
        });
    }

    public void GetDailyChallenge(Action<JsonResponse> callback)
    {
        string url = "/challenge/daily";
        RequestJSON(url, null, callback);
    }

    /// <summary>
    /// Opens the web login in the browser; the hash is MD5 of the device id followed by
    /// webFacebookSalt.
    /// </summary>
    public void OpenWebFacebookLogin()
    {
        Application.OpenURL(WebFacebooLoginURL + "?device=" + myDevice + "&hash=" + Utils.MD5(myDevice + webFacebookSalt));
    }

    /// <summary>
    /// Both values go as JSON parameters, so this call is covered by request_hash.
    /// </summary>
    public void ChangeAccount(string facebook, string social, Action<JsonResponse> callback)
    {
        JsonObject parameters = new JsonObject();
        parameters["facebook"] = facebook;
        parameters["social"] = social;
        string url = "/accounts/change";
        RequestJSON(url, parameters, callback);
    }
}
