/*
 * Posts best times to Backend and fetches leaderboards, friend scores and rankings, and keeps two
 * caches. A score post that fails is serialized to JSON and appended to the persistent
 * "postScoreCache" string list in CloudPlayerPrefs. ProcessCache later drains that list from the
 * front, one post at a time. Successful fetch results go into an in-memory dictionary keyed by the
 * request parameters. While an entry is under 60 seconds old, each Fetch method returns the stored
 * response instead of calling Backend, unless force is set. Local best times are stored under
 * "bestScore" plus the level name.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using SimpleJson;

public static class HighscoreHelper
{
    /// <summary>
    /// One score post with enough data to repeat it later. Serialize and the JsonObject constructor
    /// use the same four keys, so cached entries round-trip.
    /// </summary>
    public class PostScoreCacheItem
    {
        public string LevelName;
        public float Time;
        public JsonObject Metadata;
        public int Filter;

        /// <summary>
        /// Reads name, time, meta and filter in that order. If a key is missing or a value fails to
        /// parse, the catch returns without throwing, leaving that field and the later ones at
        /// their defaults.
        /// </summary>
        public PostScoreCacheItem(JsonObject obj)
        {
            try
            {
                LevelName = obj["name"].ToString();
                Time = float.Parse(obj["time"].ToString());
                Metadata = (JsonObject)obj["meta"];
                Filter = int.Parse(obj["filter"].ToString());
            } 
            catch (Exception)
            {
                return;
            }
        }

        public PostScoreCacheItem(string levelname, float time, JsonObject metadata, int filter)
        {
            this.LevelName = levelname;
            this.Time = time;
            this.Metadata = metadata;
            this.Filter = filter;
        }

        public string Serialize()
        {
            JsonObject obj = new JsonObject();
            obj["name"] = LevelName;
            obj["time"] = Time;
            obj["meta"] = Metadata;
            obj["filter"] = Filter;

            return obj.ToString();
        }
    }

    /// <summary>
    /// Raised only after PostScore's backend call succeeds and the new best time has been saved.
    /// </summary>
    public static event Action<PostScoreCacheItem> OnPostScoreSuccess;

    /// <summary>
    /// Holds one entry per request shape for the life of the process. Nothing here removes entries;
    /// they just go stale by age.
    /// </summary>
    static Dictionary<string, CachedJsonResponse> HighscoreCache = new Dictionary<string, CachedJsonResponse>();

    /// <summary>
    /// A missing key gives an empty CachedJsonResponse whose null response makes IsOk false, so the
    /// caller falls through to a fresh request.
    /// </summary>
    private static CachedJsonResponse GetCachedJsonResponse(string key)
    {
        if (HighscoreCache.ContainsKey(key))
            return HighscoreCache[key];
        else
            return new CachedJsonResponse();
    }

    /// <summary>
    /// Posts only the first cached score. Its success callback removes index 0 from the stored list
    /// and calls ProcessCache again, so items go out strictly in order, and the prefs are saved
    /// once the list is empty. A failed post leaves the list unchanged and ends the chain until
    /// ProcessCache is called again.
    /// </summary>
    public static void ProcessCache()
    {
        var postScoreCache = GetPostScoreCache();
        Debug.Log("Processing cache with " + postScoreCache.Count + " items");
        if (postScoreCache.Count > 0)
        {
            var item = postScoreCache[0];
            Backend.Instance.PostHighScore(item.LevelName, item.Time, item.Metadata, item.Filter, (json)=>
            {
                Debug.Log("Post score from cache:" + json.success);
                if (json.success)
                {
                    // Rereads the stored list inside the callback rather than reusing
                    // postScoreCache, so entries that AddToCache appends during the request are
                    // kept.
                    var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");
                    cache.RemoveAt(0);
                    CloudPlayerPrefs.Instance.SetStringList("postScoreCache", cache);

                    if (cache.Count > 0)
                    {
                        ProcessCache();
                    }
                    else
                    {
                        CloudPlayerPrefs.Instance.Save();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Entries that fail to deserialize are logged and skipped, so the returned list can be shorter
    /// than the stored one.
    /// </summary>
    public static List<PostScoreCacheItem> GetPostScoreCache()
    {
        var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");

        List<PostScoreCacheItem> list = new List<PostScoreCacheItem>();
        foreach (var cacheEntry in cache)
        {
            try
            {
                JsonObject obj = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(cacheEntry);
                PostScoreCacheItem item = new PostScoreCacheItem(obj);
                list.Add(item);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        return list;
    }

    /// <summary>
    /// Changes the stored list without calling Save. It is persisted by a later Save, such as the
    /// one ProcessCache makes when the list empties.
    /// </summary>
    public static void AddToCache(PostScoreCacheItem score)
    {
        var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");

        cache.Add(score.Serialize());

        CloudPlayerPrefs.Instance.SetStringList("postScoreCache", cache);
    }

    public static float GetBestTime(string levelname)
    {
        // Infinity is the default for a level with no stored time, so any finite first time counts
        // as an improvement.
        return CloudPlayerPrefs.Instance.GetFloat("bestScore" + levelname, Mathf.Infinity);
    }

    /// <summary>
    /// Only ever lowers the stored value, and does not save it.
    /// </summary>
    public static void UpdateBestTime(string levelname, float time)
    {
        if (time < GetBestTime(levelname))
            CloudPlayerPrefs.Instance.SetFloat("bestScore" + levelname, time);
    }

    /// <summary>
    /// When the time is not lower than the local best, nothing is posted and callback is never
    /// called. On failure the score is queued with AddToCache before callback runs. On success the
    /// best time is stored and saved, then callback runs and OnPostScoreSuccess fires.
    /// </summary>
    public static void PostScore(PostScoreCacheItem score, Action<Backend.JsonResponse> callback)
    {
        float bestTime = GetBestTime(score.LevelName);
        if (score.Time < bestTime)
        {
            Backend.Instance.PostHighScore(score.LevelName, score.Time, score.Metadata, score.Filter,
                (Backend.JsonResponse json) =>
                {
                    if (!json.success)
                    {
                        AddToCache(score);
                        callback(json);
                        Debug.LogError("Highscore post failed but was added to cache.");
                    }
                    else
                    {
                        CloudPlayerPrefs.Instance.SetFloat("bestScore" + score.LevelName, score.Time);
                        CloudPlayerPrefs.Instance.Save();
                        callback(json);
                        if (OnPostScoreSuccess != null)
                            OnPostScoreSuccess(score);
                    }
                }
            );
        }
        else
        {
            Debug.Log("Not posting score to backend because better score posted.");
        }
    }

    public static void FetchHighscores(string leaderboardName, string countryName, int rangeStart, int scoreCount, int filterData, Action<List<Highscore>> callback, bool force = false)
    {
        // Separated so that different parameter sets cannot build the same key, as rangeStart 1
        // with scoreCount 110 and rangeStart 11 with scoreCount 10 would without.
        var key = leaderboardName + "/" + rangeStart + "/" + scoreCount + "/" + countryName + "/" + filterData;
        var cached = GetCachedJsonResponse(key);

        // force skips the cache. Otherwise a missing entry, or one 60 seconds old or older,
        // triggers a request.
        if (force || !cached.IsOk())
        {
            Backend.Instance.GetHighscores(leaderboardName, countryName, rangeStart, scoreCount, filterData, (Backend.JsonResponse json)=> 
            {
                List<Highscore> highscores = new List<Highscore>();

                if (json.success)
                {
                    highscores = ParseHighscores(json.json, rangeStart);
                    // Only successful responses are cached, so after an error the next call tries
                    // the backend again. userData keeps rangeStart, so a cache hit numbers the
                    // ranks the same way.
                    HighscoreCache[key] = new CachedJsonResponse(json);
                    HighscoreCache[key].userData = rangeStart;
                }
                else
                {
                    Debug.LogError(json.json);
                }

                // Also called on failure, with an empty list.
                callback(highscores);
            });
        }
        else
        {
            Debug.Log("Fetch scores from cache because last request was " + cached.Age() + " secs ago");
            List<Highscore> highscores = ParseHighscores(cached.response.json, (int)cached.userData);

            callback(highscores);
        }
    }

    /// <summary>
    /// Same flow as FetchHighscores, but ranks always start at 1, and there is one cache entry per
    /// leaderboard that ignores country and range.
    /// </summary>
    public static void FetchFriendScores(string leaderboardName, Action<List<Highscore>> callback, bool force = false)
    {
        var key = leaderboardName + "friendscores";
        var cached = GetCachedJsonResponse(key);
        
        if (force || !cached.IsOk())
        {
            Backend.Instance.GetFriendScores(leaderboardName, (Backend.JsonResponse json)=> 
                                               {
                List<Highscore> highscores = new List<Highscore>();

                if (json.success)
                {
                    highscores = ParseHighscores(json.json, 1);
                    HighscoreCache[key] = new CachedJsonResponse(json);
                }
                else
                {
                    Debug.LogError(json.json);
                }

                callback(highscores);
            });
        }
        else
        {
            Debug.Log("Fetch scores from cache because last request was " + cached.Age() + " secs ago");
            List<Highscore> highscores = ParseHighscores(cached.response.json, 1);

            callback(highscores);
        }
    }

    /// <summary>
    /// Ranks follow array order from startRank: with startRank 11 and three scores, they are 11, 12
    /// and 13. If reading fails partway, the exception is logged and the scores parsed before it
    /// are returned, or an empty list if it fails at once.
    /// </summary>
    static List<Highscore> ParseHighscores(JsonObject json, int startRank)
    {
        List<Highscore> highscores = new List<Highscore>();
        try
        {
            // highscores
            JsonArray scores = (JsonArray)json["scores"];
            foreach (JsonObject jsonscore in scores)
            {
                var score = new Highscore(jsonscore);
                score.rank = startRank++;
                highscores.Add(score);
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            Debug.LogError(json.ToString());
        }

        return highscores;
    }

    // Fetching rankings
    public static void FetchRanks(string range, string country, Action<JsonArray> callback, bool force = false)
    {
        // Range and country concatenated without a separator.
        string key = range + country + "ranks";
        var cached = GetCachedJsonResponse(key);

        if (force || !cached.IsOk())
        {
            // Unlike the score fetches, callback is not called when the request fails or the
            // response has no usable "ranks" array.
            Backend.Instance.GetRankings(range, country, (Backend.JsonResponse json) =>
            {
                if (json.success)
                {
                    try
                    {
                        JsonArray ranks = (JsonArray)json.json["ranks"];
                        // Stored only after the cast has succeeded, so the cached path later casts
                        // a field already known to be a JsonArray.
                        HighscoreCache[key] = new CachedJsonResponse(json);

                        callback(ranks);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.Message);
                        return;
                    }
                }
                else
                {
                    Debug.LogError(json.json);
                }
            });
        }
        else
        {
            Debug.Log("Fetch ranks from cache because last request was " + cached.Age() + " secs ago");
            callback((JsonArray)cached.response.json["ranks"]);
        }
    }

    /// <summary>
    /// Same flow as FetchRanks, reading the "friends" array from GetFriends under one fixed key.
    /// </summary>
    public static void FetchFriendRanks(Action<JsonArray> callback, bool force = false)
    {
        string key = "friendranks";
        var cached = GetCachedJsonResponse(key);
        
        if (force || !cached.IsOk())
        {
            Backend.Instance.GetFriends((Backend.JsonResponse json) =>
                                       {
                if (json.success)
                {
                    try
                    {
                        JsonArray ranks = (JsonArray)json.json["friends"];
                        HighscoreCache[key] = new CachedJsonResponse(json);
                        
                        callback(ranks);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.Message);
                        return;
                    }
                }
                else
                {
                    Debug.LogError(json.json);
                }
            });
        }
        else
        {
            Debug.Log("Fetch ranks from cache because last request was " + cached.Age() + " secs ago");
            callback((JsonArray)cached.response.json["friends"]);
        }
    }

    /// <summary>
    /// Stamps a response with realtimeSinceStartup when it arrives, so its age keeps counting while
    /// the game is paused or time-scaled.
    /// </summary>
    public class CachedJsonResponse
    {
        public Backend.JsonResponse response;
        public float time;
        public object userData;

        public CachedJsonResponse()
        {
        }

        public CachedJsonResponse(Backend.JsonResponse response)
        {
            this.response = response;
            this.time = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// True for a stored response younger than timeout seconds.
        /// </summary>
        public bool IsOk(float timeout = 60)
        {
            return response != null && Age() < timeout;
        }

        public float Age()
        {
            return Time.realtimeSinceStartup - time;
        }
    }
}
