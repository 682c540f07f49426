/*
 * Starts the platform services and signs the player in. Start initialises Google Play Games,
 * OneSignal and the Facebook SDK, then logs in to the backend. After a successful backend login it
 * uploads the profile, loads cloud prefs and re-logs into Facebook or social only where
 * PlayerPrefs flags show earlier use. A first Facebook or social login asks the backend to switch
 * to the account linked to that id, which wipes local state and logs in again; later logins only
 * sync friend lists. Update polls the backend profile while a web Facebook login is pending.
 */
using Facebook.Unity;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using SimpleJson;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

// ReSharper disable once CheckNamespace
public class StartupHelper : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; a later instance only logs an error and leaves Instance
    /// unchanged.
    /// </summary>
    public static StartupHelper Instance;

    public string GoogleProjectNumber;
    public string OneSignalIdentifier;

    /// <summary>
    /// Shared by WebFacebookLogin, which sets them, and Update, which polls while the flag is true.
    /// </summary>
    private bool isWaitingForFacebook;
    private float facebookWaitTimer;

    // Use this for initialization
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Debug.LogError("Singleton Awake() is called even though should be destroyed");
        }
    }

    /// <summary>
    /// Stored as 1 or 0 under "facebook_used", so it persists across sessions; written only by
    /// OnFacebookLogin and ChangeAccount.
    /// </summary>
    public bool HasUsedFacebook
    {
        get { return PlayerPrefs.GetInt("facebook_used", 0) > 0; }
        private set { PlayerPrefs.SetInt("facebook_used", value ? 1 : 0); }
    }

    public bool HasUsedSocial
    {
        get { return PlayerPrefs.GetInt("social_used", 0) > 0; }
        private set { PlayerPrefs.SetInt("social_used", value ? 1 : 0); }
    }

    // Use this for initialization
    private void Start()
    {
        ActivateGooglePlay();
        ActivatePushNotifications();
        // Facebook init is started without a callback and not awaited, so backend login proceeds
        // in parallel; FacebookLogin copes with an uninitialised SDK by initialising first.
        ActivateFacebook();

        BackendLogin();
    }

    private void OnBackendLogin()
    {
        // Start loading cloud player prefs
        Debug.Log("Backend login successfull: " + Profile.GetProfile().GetUsername() + "(" + Backend.Instance.myDevice + ")");
        ProfileHelper.Upload();

        CloudPlayerPrefs.Instance.LoadFromBackend(ok =>
        {
            Debug.Log("Personal cloud load: " + ok);
            // Cached highscores are processed only after the personal cloud load finishes, whether
            // or not it succeeded.
            HighscoreHelper.ProcessCache();
        });

        CloudPlayerPrefs.SharedInstance.LoadFromBackend(ok =>
        {
            Debug.Log("Shared cloud load: " + ok);
        });

        // Automatic login runs only for platforms the player has linked on this device before.
        if (HasUsedFacebook && !FB.IsLoggedIn)
        {
            FacebookLogin();
        }

        if (HasUsedSocial && !Social.localUser.authenticated)
        {
            SocialLogin();
        }

        OneSignal.GetIdsAvailable((userID, pushToken) =>
        {
            ProfileHelper.SetObject("onesignal", userID);
            ProfileHelper.Upload();
        });
    }

    /// <summary>
    /// The callback receives FB.IsInitialized once init completes, or true at once if already
    /// initialised; a null callback is allowed.
    /// </summary>
    private void ActivateFacebook(Action<bool> callback = null)
    {
        if (!FB.IsInitialized)
        {
            FB.Init(delegate
            {
                if (callback != null)
                {
                    callback(FB.IsInitialized);
                }
            });
        }
        else if (callback != null)
        {
            callback(true);
        }
    }

    private void ActivatePushNotifications()
    {
        // Set your iOS, Android and Windows Phone settings
        OneSignal.Init(OneSignalIdentifier, GoogleProjectNumber, HandleNotification);
    }

    private static void HandleNotification(string message, Dictionary<string, object> additionalData, bool isActive)
    {
        Debug.Log("Received push notification: " + message);
    }

    public void BackendLogin(Action<bool> callback = null)
    {
        // OnBackendLogin runs before the caller's callback, and only on success; the callback gets
        // the result either way.
        Backend.Instance.Login(success =>
        {
            if (success)
            {
                OnBackendLogin();
            }

            if (callback != null)
            {
                callback(success);
            }
        });
    }

    public void FacebookLogin(Action<bool> callback = null)
    {
        if (!FB.IsInitialized)
        {
            ActivateFacebook(ok =>
            {
                if (ok)
                {
                    // Re-enters once initialised; the return below stops the first call from
                    // continuing with an uninitialised SDK.
                    FacebookLogin(callback);
                }
                else
                {
                    Debug.LogError("fb init failed");
                    if (callback != null)
                    {
                        callback(false);
                    }
                }
            });
            return;
        }

        if (FB.IsLoggedIn)
        {
            if (callback != null)
            {
                callback(true);
            }
        }
        else
        {
            // The user_friends permission is what lets GetFacebookFriends read /me/friends.
            FB.LogInWithReadPermissions(new[] { "user_friends" }, result =>
            {
                if (result == null)
                {
                    Debug.LogError("Result is null");
                }
                else if (result.Cancelled)
                {
                    Debug.LogError("Login was cancelled!");
                }
                else if (result.AccessToken == null)
                {
                    Debug.LogError("AccessToken is null!");
                }
                else if (!string.IsNullOrEmpty(result.Error))
                {
                    Debug.LogError(result.Error);
                }
                // The checks above only log; success is judged by FB.IsLoggedIn alone.
                if (FB.IsLoggedIn)
                {
                    OnFacebookLogin(result.AccessToken.UserId);
                }

                if (callback != null)
                {
                    callback(FB.IsLoggedIn);
                }
            });
        }
    }

    /// <summary>
    /// Also reached from Update when a web login completes.
    /// </summary>
    private void OnFacebookLogin(string id)
    {
        HasUsedFacebook = true;
        ProfileHelper.SetObject("facebook", id);

        // The flag defaults to 1 when unset. While it reads 1, logging in tries to switch to the
        // server account linked to this id; a successful switch sets it to 0, so later logins only sync friends.
        if (PlayerPrefs.GetInt("first_fb_login", 1) == 1)
        {
            ChangeAccount(id, null, ok =>
            {
                if (ok)
                {
                    PlayerPrefs.SetInt("first_fb_login", 0);
                    PlayerPrefs.Save();
                }
            });
        }
        else
        {
            UpdateFriends(friendUpdateOk => Debug.Log("Update friends: " + friendUpdateOk));
        }
        Debug.Log("Facebook ID: " + id);
    }
    private void OnSocialLogin(string id)
    {
        HasUsedSocial = true;
        ProfileHelper.SetObject("social", id);

        if (PlayerPrefs.GetInt("first_social_login", 1) == 1)
        {
            ChangeAccount(null, id, ok =>
            {
                // Runs whether or not the switch succeeded: a username still at the default
                // "Player" is replaced by the platform user name.
                if (Profile.GetProfile().GetUsername() == "Player")
                {
                    ProfileHelper.SetObject("username", Social.localUser.userName);
                }
                if (ok)
                {
                    PlayerPrefs.SetInt("first_social_login", 0);
                    PlayerPrefs.Save();
                }
            });
        }
        else
        {
            UpdateFriends(friendUpdateOk => Debug.Log("Update friends: " + friendUpdateOk));
        }
    }

    public void SocialLogin(Action<bool> callback = null)
    {
        if (Social.localUser.authenticated)
        {
            if (callback != null)
            {
                callback(true);
            }
        }
        else
        {
            Social.localUser.Authenticate(success =>
            {
                // An id of "1000" is not passed to OnSocialLogin, yet the callback still reports
                // success.
                if (success && Social.localUser.id != "1000")
                {
                    OnSocialLogin(Social.localUser.id);
                }
                if (callback != null)
                {
                    callback(success);
                }
            });
        }
    }

    /// <summary>
    /// Callers pass one id and null for the other. The backend reports a switch with accountChanged
    /// equal to "True"; then all PlayerPrefs, personal cloud prefs and the profile are cleared, the
    /// used flag of the calling platform is restored and the backend login runs again. callback is
    /// invoked exactly once.
    /// </summary>
    private void ChangeAccount(string facebook, string social, Action<bool> callback)
    {
        Debug.Log("Trying to change account");
        Backend.Instance.ChangeAccount(facebook, social, json =>
        {
            if (json.success && json.json.GetString("accountChanged", string.Empty) == "True")
            {
                Debug.Log("Account was changed! Re-login");
                PlayerPrefs.DeleteAll();
                CloudPlayerPrefs.Instance.ClearAll();
                Profile.Clear();
                // Only the platform that triggered the switch stays marked, so a switch from
                // Facebook leaves HasUsedSocial false.
                HasUsedFacebook = !string.IsNullOrEmpty(facebook);
                HasUsedSocial = !string.IsNullOrEmpty(social);
                CloudPlayerPrefs.Instance.Save();
                BackendLogin(ok =>
                {
                    if (ok)
                    {
                        UpdateFriends(friendUpdateOk => Debug.Log("Update friends: " + friendUpdateOk));
                    }
                    callback(ok);
                });
            }
            else
            {
                Debug.Log("Account was not changed");
                Debug.Log(json.json.ToString());
                callback(false);
            }
        });
    }

    public void ActivateGooglePlay()
    {
        var config = new PlayGamesClientConfiguration.Builder()
            .EnableSavedGames()
            .Build();

        PlayGamesPlatform.InitializeInstance(config);
        // Verbose Play Games logging is on only in debug builds.
        PlayGamesPlatform.DebugLogEnabled = Debug.isDebugBuild;
        PlayGamesPlatform.Activate();
    }

    /// <summary>
    /// Always invokes callback with a list: empty when logged out, and with whatever was read
    /// before an exception if the response fails to parse.
    /// </summary>
    private void GetFacebookFriends(Action<List<string>> callback)
    {
        var friends = new List<string>();

        if (!FB.IsLoggedIn)
        {
            callback(friends);
            return;
        }

        FB.API("/me/friends", HttpMethod.GET, result =>
        {
            try
            {
                var o = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(result.RawResult);
                var dataArray = o["data"] as JsonArray;

                // A missing "data" array makes dataArray null and this loop throw, which the catch
                // turns into an empty list.
                foreach (JsonObject item in dataArray)
                {
                    friends.Add(item["id"].ToString());
                }

                callback(friends);
            }
            catch (Exception e)
            {
                Debug.LogError("FB friend list JSON parse failed");
                Debug.LogException(e);
                callback(friends);
            }
        });
    }

    /// <summary>
    /// Always invokes callback; a failed friend load yields an empty list.
    /// </summary>
    private void GetSocialFriends(Action<List<string>> callback)
    {
        var friends = new List<string>();

        if (!Social.localUser.authenticated)
        {
            callback(friends);
            return;
        }

        Social.localUser.LoadFriends(ok =>
        {
            if (ok)
            {
                foreach (var friend in Social.localUser.friends)
                {
                    friends.Add(friend.id);
                }
            }
            else
            {
                Debug.LogError("social friend load error");
            }
            callback(friends);
        });
    }

    /// <summary>
    /// Calls itself to gather both lists: null social fetches social friends and re-enters, then
    /// null fb fetches Facebook friends and re-enters with both. A platform never used and not
    /// logged in gives an empty list. If any used platform is logged out, it reports false without
    /// fetching.
    /// </summary>
    public void UpdateFriends(Action<bool> callback, List<string> fb = null, List<string> social = null)
    {
        // Ignore platforms not logged in. Only "used" count.

        if ((HasUsedFacebook && !FB.IsLoggedIn) || (HasUsedSocial && !Social.localUser.authenticated))
        {
            Debug.Log("Skipping friend update because not yet logged in on all social platforms");
            callback(false);
            return;
        }

        if (social == null)
        {
            GetSocialFriends(socialFriends => UpdateFriends(callback, fb, socialFriends));
            return;
        }

        if (fb == null)
        {
            GetFacebookFriends(facebookFriends => UpdateFriends(callback, facebookFriends, social));
            return;
        }

        var friends = new JsonObject();
        friends["social"] = social;
        friends["facebook"] = fb;

        // Only if changed
        string cache = PlayerPrefs.GetString("friendCache", string.Empty);
        // The cache compares serialized JSON, so the same ids in a new order count as a change.
        // The cache updates only after a successful upload, so a failed upload is retried on the
        // next call, and ChangeAccount's DeleteAll empties it.
        string current = friends.ToString();
        if (cache != current)
        {
            Backend.Instance.UpdateFriends(friends, ok =>
            {
                if (ok)
                {
                    PlayerPrefs.SetString("friendCache", current);
                }
                callback(ok);
            });
        }
        else
        {
            Debug.Log("Skipping friend update because same friends in cache");
            callback(true);
        }
    }

    /// <summary>
    /// While waiting, asks the backend for this device's profile every 3 seconds of frame time
    /// until it shows a Facebook id.
    /// </summary>
    private void Update()
    {
        if (isWaitingForFacebook)
        {
            facebookWaitTimer += Time.deltaTime;

            if (facebookWaitTimer >= 3)
            {
                facebookWaitTimer = 0;
                Backend.Instance.GetPlayerProfile(Backend.Instance.myDevice, (json) =>
                {
                    if (json.success)
                    {
                        // Requests are sent every 3 seconds whether or not earlier ones answered;
                        // rechecking the flag lets only the first response with an id call
                        // OnFacebookLogin.
                        if (isWaitingForFacebook)
                        {
                            JsonObject profile = (JsonObject)json.json["profile"];
                            string fb = profile.GetString("facebook", string.Empty);
                            if (!string.IsNullOrEmpty(fb))
                            {
                                Debug.Log("Facebook ok from web login!");
                                isWaitingForFacebook = false;
                                OnFacebookLogin(fb);
                            }
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Starts the browser flow and lets Update detect completion by polling the profile.
    /// </summary>
    private void WebFacebookLogin()
    {
        isWaitingForFacebook = true;

        Backend.Instance.OpenWebFacebookLogin();

        // Quickly test first
        facebookWaitTimer = 10;
    }
}
