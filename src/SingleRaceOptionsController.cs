/*
 * Race options screen that saves cloud preferences whenever it is disabled, so option changes
 * persist, and returns to the previous menu on back.
 */
using UnityEngine;

public class SingleRaceOptionsController : BaseMenuController
{
    void Start()
    {

    }

    void Update()
    {


    }

    public void OnEnable()
    {

    }

    void OnDisable()
    {
        CloudPlayerPrefs.Instance.Save();
    }

    public void OnBackButton()
    {
        AnimateOut();    
        MenuStateController.Instance.PreviousMenu();
    }
}
