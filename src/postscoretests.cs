/*
 * Loads this device's highscore for the scene named in the input field and uses it to set the
 * slider, label, filter and metadata. PostScore then submits the slider value with those stored
 * values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class postscoretests : MonoBehaviour
{
    public InputField sceneInput;
    public Slider scoreSlider;
    public TextMeshProUGUI scoreLabel;

    private SimpleJson.JsonObject copyOfMetadata;
    private int filter;

    private void Start()
    {
        scoreSlider.onValueChanged.AddListener(val => scoreLabel.text = val.ToString("0.00"));

        Backend.Instance.GetPlayerHighscore(sceneInput.text, SystemInfo.deviceUniqueIdentifier, json =>
        {
            if (json.success)
            {
                var highscore = new Highscore((SimpleJson.JsonObject)json.json["score"]);
                // This lets the slider go up to 10 above the stored best, for example to 52.5 for
                // a best of 42.5.
                scoreSlider.maxValue = highscore.score + 10;
                scoreSlider.value = highscore.score;
                scoreLabel.text = highscore.score.ToString("0.00");
                filter = highscore.filterData;

                // Metadata arrives later through the callback. Until then, or if no score was
                // found, copyOfMetadata stays null and filter stays 0, and PostScore sends them as
                // they are.
                highscore.FetchMetadata(meta => copyOfMetadata = meta.Json);
            }
            else
            {
                scoreLabel.text = "no score";
            }
        });
    }

    public void PostScore()
    {
        // The label shows OK or error depending on the success flag of the reply.
        HighscoreHelper.PostScore(new HighscoreHelper.PostScoreCacheItem(sceneInput.text, scoreSlider.value, copyOfMetadata, filter),
            json => scoreLabel.text = json.success ? "OK" : "error");
    }

}
