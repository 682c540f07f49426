/*
 * Sets the "_Fade" color on both materials when SetFade is called and resets it to transparent
 * black on destroy, so the tint does not outlast this object.
 */
using UnityEngine;

public class FadeController : MonoBehaviour
{
	public Material propMaterial;

	public Material bgMaterial;

	public Color fadeTo = Color.white;

	private void Start()
	{
	}

	private void OnDestroy()
	{
		SetDefault();
	}

	private void SetDefault()
	{
		propMaterial.SetColor("_Fade", new Color(0f, 0f, 0f, 0f));
		bgMaterial.SetColor("_Fade", new Color(0f, 0f, 0f, 0f));
	}

	private void Update()
	{
	}

	public void SetFade()
	{
		propMaterial.SetColor("_Fade", fadeTo);
		bgMaterial.SetColor("_Fade", fadeTo);
	}
}
