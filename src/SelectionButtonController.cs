/*
 * Builds one button for each value of the setting named by settingsKey and treats the buttons as a
 * single choice. The button list and setting.values share indexes because the same loop fills
 * both. Clicking a button marks it selected, notifies onSelectionChanged, shows the value in the
 * title, refreshes the button states and stores the value in the setting.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using TMPro;

public class SelectionButtonController : MonoBehaviour
{
    public GameObject buttonPrefab;
    public Transform buttonRoot;
    public TextMeshProUGUI titleLabel;
    public string title = string.Empty;
    public string settingsKey = string.Empty;

    private GameObject selected;
    private List<GameObject> buttons = new List<GameObject>();
    private SettingsManager.Setting setting;
   
    void Awake()
    {       
        setting = SettingsManager.Instance.Find(settingsKey);
        CreateButtons();
    }

    private void CreateButtons()
    {
        for (int i = 0; i < setting.values.Count; i++)
        {
            GameObject newButton = Instantiate(buttonPrefab);
            newButton.transform.SetParent(buttonRoot, false);
            newButton.GetComponentInChildren<TextMeshProUGUI>().text = setting.values[i];
            

            // newButton is declared inside the loop, so each listener captures its own button.
            newButton.GetComponent<Button>().onClick.AddListener(() => { 
                selected = newButton;
                // Listeners run before the title, the button states and the stored setting are
                // updated.
                if (onSelectionChanged != null)
                {
                    onSelectionChanged();
                }
                var newValue = setting.values[buttons.IndexOf(selected)];
                titleLabel.text = title + newValue; 
                UpdateButtons();           
                setting.SetValue(newValue); 
                return;
            }
            );
            
            buttons.Add(newButton);
        }

        var currentValue = setting.GetValue();
        // Example with the values Low, Medium and High: a stored Medium gives index 1, while a
        // value not in the list gives -1 and falls back to the last button, High.
        var index = Mathf.Min(setting.values.IndexOf(currentValue), buttons.Count - 1);

        if (index < 0)
        {
            index = buttons.Count - 1;
        }

        selected = buttons[index];
        titleLabel.text = title + setting.values[buttons.IndexOf(selected)];
        UpdateButtons();
    }

    public void UpdateButtons()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            bool isSelected = selected == buttons[i];
            // The selected button cannot be clicked again and takes the helper's inactive state;
            // the other buttons return to the normal state.
            buttons[i].GetComponent<Button>().interactable = !isSelected;
            var helper = buttons[i].GetComponent<ButtonHelper>();
            helper.SetTargetState((isSelected) ? helper.inactiveState : helper.normalState, 1.0f);
            helper.Animate(1.0f);
        }
    }

    public event Action onSelectionChanged;
}
