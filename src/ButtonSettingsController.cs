/*
 * Sizes the boost and turn buttons from saved settings, orders them according to the swap setting,
 * and sets the group's transparency. It also reports the height in screen pixels of whichever
 * button ends up last to UI.Instance.buttonBorder. UpdateButtons runs in Awake and then once more
 * from Update, on the first frame the boost button has a laid-out height.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonSettingsController : MonoBehaviour
{
    public LayoutElement boostElement;
    public LayoutElement turnElement;
    public Canvas canvas;

    private CanvasGroup canvasGroup;
    private bool inited = false;

	// Use this for initialization
    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        UpdateButtons();
    }
    public void UpdateButtons()
    {
        boostElement.preferredHeight = SettingsManager.GetFloat("boostButtonHeight");
        turnElement.preferredHeight = SettingsManager.GetFloat("turnButtonHeight");

        // Any value other than "Off" puts boost last. The border is taken from the button that
        // ends up last, scaled by the canvas factor to turn canvas units into screen pixels.
        if (SettingsManager.GetString("swapButtons") == "Off")
        {
            turnElement.transform.SetAsLastSibling();
            UI.Instance.buttonBorder = turnElement.GetComponent<RectTransform>().rect.height * canvas.scaleFactor;
        }
        else
        {
            boostElement.transform.SetAsLastSibling();
            UI.Instance.buttonBorder = boostElement.GetComponent<RectTransform>().rect.height * canvas.scaleFactor;
        }

        canvasGroup.alpha = SettingsManager.GetFloat("buttonAlpha");
    }
	// Update is called once per frame
    void Update()
    {
        // Awake can read a zero rect height before layout has run, so the update is repeated one
        // time once a real height exists.
        if (!inited)
        {
            if (boostElement.GetComponent<RectTransform>().rect.height > 0)
            {
                inited = true;
                UpdateButtons();
            }
        }
    }
}
