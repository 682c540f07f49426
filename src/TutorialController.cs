/*
 * Shows one of three control tutorials over a fill image: id 0 highlights the left control, 1 the
 * right control and 2 boost. Each step shows its own background and text and covers the other two
 * controls with hide images.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialController : MonoBehaviour
{
    public Image fillImage;
    public Image leftBG;
    public Image rightBG;
    public Image leftHide;
    public Image rightHide;
    public Image boostBG;
    public Image boostHide;
    public GameObject leftText;
    public GameObject rightText;
    public GameObject boostText;
    ButtonSettingsController buttons;

    // Use this for initialization
    void Awake()
    {
        buttons = GetComponent<ButtonSettingsController>();
    }

    void Start()
    {


    }

    void Update()
    {

    }

    public void ShowTutorial(int id)
    {
        // Everything is hidden first, so elements from an earlier step never stay visible. An id
        // other than 0, 1 or 2 leaves only the fill image showing.
        HideTutorial();
        fillImage.gameObject.SetActive(true);

        if (id == 0)
        {
            boostHide.gameObject.SetActive(true);
            leftBG.gameObject.SetActive(true);
            rightHide.gameObject.SetActive(true);
            leftText.SetActive(true);
        }
        else if (id == 1)
        {
            boostHide.gameObject.SetActive(true);
            rightBG.gameObject.SetActive(true);
            leftHide.gameObject.SetActive(true);
            rightText.SetActive(true);
        }
        else if (id == 2)
        {
            boostText.SetActive(true);
            boostBG.gameObject.SetActive(true);
            leftHide.gameObject.SetActive(true);
            rightHide.gameObject.SetActive(true);
        }
    }

    public void HideTutorial()
    {
        // Turns off every element that ShowTutorial can turn on, so calling it alone clears the
        // overlay.
        fillImage.gameObject.SetActive(false);
        leftBG.gameObject.SetActive(false);
        rightBG.gameObject.SetActive(false);
        leftHide.gameObject.SetActive(false);
        rightHide.gameObject.SetActive(false);
        boostBG.gameObject.SetActive(false);
        boostHide.gameObject.SetActive(false);
        leftText.SetActive(false);
        rightText.SetActive(false);
        boostText.SetActive(false);
    }
}
