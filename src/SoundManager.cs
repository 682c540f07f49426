/*
 * Gives scene code one shared place to play 2D one-shot clips through a single AudioSource.
 */
using UnityEngine;
public class SoundManager : MonoBehaviour 
{
	public static SoundManager Instance = null;

	public AudioSource sounds2D;

	public AudioClip startingSound1;
	public AudioClip startingSound2;

	void Awake()
	{
		
		// Only the first instance to wake becomes Instance; later ones stay alive but are not
		// registered.
		if(Instance == null)
		{
			Instance = this;
		}
	}

	// Use this for initialization
	void Start () 
	{
		
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}


	public void PlayStartSound()
	{
		PlaySound2D(startingSound1);
	}

	public void PlayStart2Sound()
	{
		PlaySound2D(startingSound2);
	}


	public void PlaySound2D(AudioClip clip)
	{
		sounds2D.PlayOneShot(clip);
	}
}
