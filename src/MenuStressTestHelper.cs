using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// A script that tries to emulate mouse clicks on Menu Buttons randmomly
// This is useful for stress testing application, but will not work on keyboard and mouse triggers

public class MenuStressTestHelper : MonoBehaviour
{
	float waitTimer = 0f;
	float waitTime = 2f;
	// Use this for initialization
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{
		 // The first press comes after 2 seconds, then at random gaps of 1 to 3 seconds.
		 waitTimer += Time.deltaTime;

		if(waitTimer >= waitTime)
		{
			waitTimer = 0f;
			waitTime = Random.Range(1f, 3f);
			
			// All buttons are scanned on each press; only active, interactable ones qualify.
			var buttons = FindObjectsOfType<Button>();
			List<Button> activeButtons = new List<Button>();

			foreach (var button in buttons)
			{
				if (button.gameObject.activeInHierarchy && button.IsInteractable())
				{
					activeButtons.Add(button);
				}				
			}

			// The integer Random.Range excludes its upper bound. With no buttons it returns 0, and
			// the check below skips the press.
			int random = Random.Range(0, activeButtons.Count);
			
			if (random < activeButtons.Count)
			{
				if(activeButtons[random].onClick != null)
					activeButtons[random].onClick.Invoke();
				Debug.Log("pressed: " + activeButtons[random].gameObject.name);
			}
		}
	}
}
