/*
 * Holds one leaderboard entry built from a server JsonObject. The constructor copies the required
 * fields, parsing score, id, filterdata and playerrank with float.Parse and int.Parse, and reads
 * metadata, facebook and social only when they are present and non-null. FetchMetadata fills
 * metadata later from the backend for entries with a positive id and writes it back into the
 * stored json. GetProfilePic chooses a picture source from the two ids, and the nested Metadata
 * decodes the ghost, upgrades, car and skin fields.
 */
using System;
using SimpleJson;
using UnityEngine;

public class Highscore
{
    public JsonObject json;
    public int highscoreID = -1;
    public string player;
    public float score;
    public string country;
    public int rank = 1;
    public Metadata metadata;
    public int filterData;
    public int playerRank;
    public string facebookId;
    public string socialId;

    public Highscore(JsonObject highscoreItem)
    {
        json = highscoreItem;
        country = highscoreItem["country"].ToString();
        score = float.Parse(highscoreItem["highscore"].ToString());
        player = highscoreItem["username"].ToString();
        // When the key is absent or null, metadata stays null until FetchMetadata fills it.
        if (highscoreItem.ContainsKey("metadata") && highscoreItem["metadata"] != null)
            metadata = new Metadata((JsonObject)highscoreItem["metadata"]);
        highscoreID = int.Parse(highscoreItem["id"].ToString());
        filterData = int.Parse(highscoreItem["filterdata"].ToString());
        playerRank = int.Parse(highscoreItem["playerrank"].ToString());
        if(highscoreItem.ContainsKey("facebook") && highscoreItem["facebook"] != null)
        {
            facebookId = highscoreItem["facebook"].ToString();
        }
        if(highscoreItem.ContainsKey("social") && highscoreItem["social"] != null)
        {
            socialId = highscoreItem["social"].ToString();
        }
    }

    /// <summary>
    /// Every path invokes callback exactly once, passing null on a non-positive id, a failed
    /// request or a null metadata value.
    /// </summary>
    public void FetchMetadata(Action<Metadata> callback)
    {
        if (highscoreID > 0)
        {
            Backend.Instance.GetMetadata(highscoreID, json =>
            {
                if (!json.success)
                {
                    Debug.LogError(json.ToString());
                    callback(null);
                    return;
                }

                var met = (JsonObject)json.json["metadata"];

                if (met == null)
                {
                    Debug.LogError("score is null");
                    callback(null);
                    return;
                }

                // Inside the lambda, json names the backend response, so this.json is needed to
                // reach the field; storing met there keeps the raw entry in step with the new
                // Metadata.
                this.json["metadata"] = met;

                metadata = new Metadata(met);
                callback(metadata);
            });
        }
        else
        {
            Debug.LogError("cant fetch metadata for highscore id " + highscoreID);
            callback(null);
        }
    }

    /// <summary>
    /// Facebook goes first when facebookId is set. socialId is used only if there is no facebookId
    /// or the Facebook lookup gives a null texture, and callback gets null when neither id is set.
    /// </summary>
    public void GetProfilePic(Action<Texture2D> callback)
    {
        // Only if no FB image try social
        if(!string.IsNullOrEmpty(facebookId)) {
            FacebookHelper.GetProfilePicture(facebookId, tex => {
                if (tex != null) {
                    callback(tex);
                }
                else if(!string.IsNullOrEmpty(socialId)) {
                    SocialHelper.GetProfilePicture(socialId, callback);
                }
                else {
                    callback(null);
                }
            });
        }
        else if(!string.IsNullOrEmpty(socialId)) {
            SocialHelper.GetProfilePicture(socialId, callback);
        }
        else {
            callback(null);
        }
    }

    /// <summary>
    /// Each key is optional: an absent key leaves ghost, upgrades or car null and skin at 0.
    /// </summary>
    public class Metadata
    {
        public JsonObject Json;
        public byte[] ghost;
        public byte[] upgrades;
        public string car;
        public int skin;

        public Metadata(JsonObject json)
        {
            Json = json;
            if (json.ContainsKey("ghost"))
            {
                // Convert.FromBase64String throws FormatException on text that is not valid
                // base64, and nothing here catches it.
                ghost = Convert.FromBase64String(json["ghost"].ToString());
            }
            if (json.ContainsKey("upgrades"))
            {
                upgrades = Convert.FromBase64String(json["upgrades"].ToString());
            }
            if(json.ContainsKey("car"))
            {
                car = json["car"].ToString();
            }
            // The skin is resolved through the named car, so it is skipped when no car name was
            // read; any exception from FindCar or GetSkinId is logged and skin falls back to 0.
            if (json.ContainsKey("skin") && !string.IsNullOrEmpty(car))
            {
                try
                {
                    skin = CarManager.Instance.FindCar(car).GetSkinId(json.GetString("skin", string.Empty));
                }
                catch (Exception e)
                {
                    Debug.LogError(e.Message);
                    skin = 0;
                }
            }
        }
    }
}
