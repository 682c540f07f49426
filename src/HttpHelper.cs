/*
 * Runs HTTP requests through Unity's WWW from coroutines on a singleton that persists across
 * scenes, with gzip on request bodies, a 5-second timeout and retries. WebRequest wraps each call
 * in a Request, whose constructor finalizes the headers and compresses the body once. _WebRequest
 * then runs the request and tracks it in activeRequests. Update and the coroutine race for each
 * attempt: whichever handles it first removes it and either schedules a retry or calls the
 * callback, and the other leaves it alone. WebRequestJson adds JSON decoding through
 * HandleJsonResponse.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJson;

public class HttpHelper : MonoBehaviour
{
    public static HttpHelper Instance
    {
        get;
        private set;
    }

    List<Request> activeRequests = new List<Request>();

    /// <summary>
    /// Only the first instance becomes Instance and survives scene loads; a later instance is not
    /// assigned.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
    }

    public class Request
    {
        public Action<WWW> callback;
        public float timestamp;
        public string url;
        public byte[] postData;
        public Dictionary<string, string> headers;
        
        /// <summary>
        /// runCount counts Run calls; a maxTries of 0 means retry without limit.
        /// </summary>
        public int runCount = 0;
        public int maxTries = 0;

        public Request(string url, byte[] postData, Dictionary<string, string> headers, Action<WWW> callback, int maxTries)
        {
            this.url = url;
            this.postData = postData;
            this.headers = headers;
            this.callback = callback;
            this.maxTries = maxTries;
            SetCompressionHeaders();
        }

        /// <summary>
        /// Runs once, from the constructor, so retries resend the already compressed body instead
        /// of compressing it again. Bodies are gzipped unless content-type starts with
        /// multipart/form-data.
        /// </summary>
        void SetCompressionHeaders()
        {
            if (headers == null)
            {
                headers = new Dictionary<string, string>();    
            }

            headers["accept-encoding"] = "gzip";
            headers["connection"] = "close";

            if (postData != null)
            {
                // Multipart form data is sent without gzip compression
                if (!headers.ContainsKey("content-type") ||
                    !headers["content-type"].StartsWith("multipart/form-data"))
                {
                    headers["content-encoding"] = "gzip";
                    postData = Utils.CompressGzip(postData);
                }
            }
        }

        public WWW Run()
        {
            string type = postData != null  ? "POST" : "GET";
            Debug.Log(Time.realtimeSinceStartup + "\t" + type + ": " + url);
            timestamp = Time.realtimeSinceStartup;
            runCount++;
            return new WWW(url, postData, headers);
        }

        /// <summary>
        /// A timestamp of 0 means Run has not been called yet. After that, more than 5 seconds of
        /// real time since the latest Run counts as a timeout.
        /// </summary>
        public bool HasTimeout()
        {
            if (timestamp == 0)
                return false;

            bool hasTimeout = Time.realtimeSinceStartup - timestamp > 5;
            return hasTimeout;
        }
    }

    void Update()
    {
        // Walks backwards so that RemoveAt does not skip the next element.
        for (int i = activeRequests.Count - 1; i >= 0; i--)
        {
            Request req = activeRequests[i];
            if (req.HasTimeout())
            {
                Debug.LogError(Time.realtimeSinceStartup + "\tCustom timeout for web request reached");
                activeRequests.RemoveAt(i);
                // Try again
                if (req.maxTries == 0 || req.runCount < req.maxTries) 
                {
                    Debug.Log(Time.realtimeSinceStartup + "\tTrying again");
                    StartCoroutine(_WebRequest(req, 1f));
                }
                else
                {
                    Debug.LogError(Time.realtimeSinceStartup + "\tNot trying again, run count: " + req.runCount + "\t" + req.url);
                    req.callback(null);
                }
            }
        }
    }
    
    public void WebRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<WWW> callback, int maxTries = 3)
    {
        // The content-type default applies only when headers are passed. With null headers,
        // Request creates a dictionary that has no content-type.
        if (headers != null && !headers.ContainsKey("content-type"))
        {
            headers["content-type"] = "text/plain";
        }

        StartCoroutine(_WebRequest(new Request(url, postData, headers, callback, maxTries)));
    }

    /// <summary>
    /// Hands the WWW to HandleJsonResponse, so callback receives null for any transport, timeout or
    /// parse failure.
    /// </summary>
    public void WebRequestJson(string url, byte[] postData, Dictionary<string, string> headers, Action<JsonObject> callback, int maxTries = 3)
    {
        if (!headers.ContainsKey("content-type"))
        {
            headers["content-type"] = "application/json";
        }

        WebRequest(url, postData, headers, (WWW www) =>
        {
            HandleJsonResponse(www, callback);
        }, maxTries);
    }
    
    public static int GetResponseCode(WWW request)
    {
        int code = 0;
        if (request.responseHeaders == null)
        {
            Debug.LogError("no response headers.");
        }
        else
        {
            if (!request.responseHeaders.ContainsKey("STATUS"))
            {
                Debug.LogError("response headers has no STATUS.");
            }
            else
            {
                code = ParseResponseCode(request.responseHeaders["STATUS"]);
            }
        }
        return code;
    }
    
    /// <summary>
    /// Expects a status line such as "HTTP/1.1 200 OK", whose second space-separated part is the
    /// code. Fewer than three parts, or a non-numeric code, is logged and returns 0.
    /// </summary>
    public static int ParseResponseCode(string statusLine)
    {
        int code = 0;
        string[] components = statusLine.Split(' ');
        if (components.Length < 3)
        {
            Debug.LogError("invalid response status: " + statusLine);
        }
        else if (!int.TryParse(components[1], out code))
        {
            Debug.LogError("invalid response code: " + components[1]);
        }
        return code;
    }
    
    /// <summary>
    /// Calls callback once on every path. It passes null when www is null (tries used up after a
    /// timeout), carries an error, has no text or does not parse into a JsonObject.
    /// </summary>
    public void HandleJsonResponse(WWW www, Action<JsonObject> callback)
    {
        if(www == null)
        {
            Debug.LogError("HandleJsonResponse: www is null");
            callback(null);
            return;
        }
        
        if(!string.IsNullOrEmpty(www.error))
        {
            Debug.Log(www.url);
            Debug.Log(www.text);
            Debug.LogError(www.error);
            callback(null);
            return;
        }
        
        if (string.IsNullOrEmpty(www.text))
        {
            Debug.LogError("empty response");
            
            callback(null);
            return;
        }
        
        JsonObject json = null;
        try
        {
            string content = www.text;
            
            if (www.responseHeaders.ContainsKey ("CONTENT-ENCODING") && 
                www.responseHeaders ["CONTENT-ENCODING"] == "gzip")
            {
                try
                {
                    content = System.Text.Encoding.UTF8.GetString(Utils.DeCompressGzip(www.bytes));
                }
                catch (System.Exception)
                {
                    Debug.Log("Gzip failed, trying to parse raw data.");
                }
            }	
            
            json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(content);
        }
        catch(System.Exception ex)
        {
            Debug.LogError("json parse error: " + www.text);
            Debug.LogException(ex);
        }
        
        callback(json);
    }

    IEnumerator _WebRequest(Request req, float delay = 0)
    {
        yield return new WaitForSecondsRealtime(delay);

        activeRequests.Add(req);
        WWW www = req.Run();
        // Records which run this coroutine owns, so the check after the yield can tell whether
        // Update has since timed it out or started another run.
        int attempt = req.runCount;
        yield return www;

        // False when Update already timed this attempt out and took over retrying or failing it,
        // also once that retry has started.
        if (activeRequests.Contains(req) && req.runCount == attempt)
        {
            activeRequests.Remove(req);

            if (!string.IsNullOrEmpty(www.error))
            {
                // Try again
                if (req.maxTries == 0 || req.runCount < req.maxTries)
                {
                    Debug.LogError(Time.realtimeSinceStartup + " " + req.url + "\tTrying again after error: " + www.error);
                    StartCoroutine(_WebRequest(req, 2f));
                    yield break;
                }
            }

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError(Time.realtimeSinceStartup + " " + req.url + "\tNot trying again, run count: " + req.runCount);
            }

            req.callback(www);
        }
    }
}
