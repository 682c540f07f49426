/*
 * Shows one boost amount as three bars that fill in sequence, each with a marker that appears once
 * its bar is full.
 */
using UnityEngine;
using UnityEngine.UI;

public class BoostHelper : MonoBehaviour
{
    public Image bar1;
    public Image bar2;
    public Image bar3;

    public GameObject bar1Ready;
    public GameObject bar2Ready;
    public GameObject bar3Ready;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void SetValue(float value)
    {
        // A value of 0.5 gives 1.5 thirds: a = 1, b = 0.5, c = 0, so only bar one is full and
        // ready.
        float a = Mathf.Clamp01(value * 3);
        float b = Mathf.Clamp01(value * 3 - a);
        float c = Mathf.Clamp01(value * 3 - a - b);

        bar1.fillAmount = a;
        bar2.fillAmount = b;
        bar3.fillAmount = c;

        bar1Ready.SetActive(a >= 1);
        bar2Ready.SetActive(b >= 1);
        bar3Ready.SetActive(c >= 1);
    }
}
