/*
 * Draws one stat row: a bar for the base value, a bar for the upgrade headroom, and a row of
 * upgrade pieces coloured by how many are bought.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
public class StatsItem : MonoBehaviour {
	public RectTransform baseImage;
	public RectTransform upgradeRangeImage;
	public Color evenColor, oddColor;
	public List<GameObject> upgradePieces = new List<GameObject>();

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

	public void UpdateStats(float baseValue, float maxUpgrade, int upgrades, int upgradeCount)
	{
		float width = GetComponent<RectTransform>().sizeDelta.x;
		// Values are fractions of the row width. With width 200, base 0.4 and max 0.7, the base
		// bar is 80 and the upgrade bar is 60.
		baseImage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width * baseValue);
		upgradeRangeImage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (maxUpgrade - baseValue) * width);

		for (int i = 0; i < upgradePieces.Count; i++)
		{
			// Pieces past upgradeCount are hidden. Of those shown, the first `upgrades` use
			// evenColor and the rest use oddColor.
			if (i < upgradeCount)
			{
				upgradePieces[i].SetActive(true);
				Color c;
				if (i < upgrades)
				{
					c = evenColor;
				}
				else 
				{
					c = oddColor;
				}
				// Each piece needs an Image component.
				upgradePieces[i].GetComponent<Image>().color = c;
			}
			else
			{
				upgradePieces[i].SetActive(false);
			}

		}

	}
}
