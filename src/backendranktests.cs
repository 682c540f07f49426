/*
 * Test panel that starts and ends a ranked game on the backend under the name typed in the input
 * field. EndGame sends the slider value as the score. Each raw JSON reply is appended to a log
 * that OnGUI draws every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class backendranktests : MonoBehaviour
{
    public InputField gamename;
    public Slider scoreSlider;

    List<string> log = new List<string>();

    private void OnGUI()
    {
        GUI.color = Color.black;
        // Shows the device name once logged in, otherwise the text False.
        GUILayout.Label("Logged in: " + (Backend.HasLoggedIn ? Backend.Instance.myDevice : "False"));
        GUILayout.Label("Score to post: " + scoreSlider.value);

        foreach (var l in log)
        {
            GUILayout.Label(l);
        }
    }


    public void StartGame()
    {
        Backend.Instance.StartRankedGame(gamename.text, json => { Debug.Log("start race"); log.Add(json.json.ToString()); });
    }

    public void EndGame()
    {
        Backend.Instance.EndRankedGame(gamename.text, scoreSlider.value, json => { Debug.Log("end race"); log.Add(json.json.ToString()); });
    }
}
