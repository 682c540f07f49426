/*
 * Keeps the first instance alive across scene loads and immediately destroys any later duplicate
 * object.
 */
using UnityEngine;

public class Singleton : MonoBehaviour
{
	public static Singleton Instance;

	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
			DontDestroyOnLoad(gameObject);
		}
		else if (Instance != this)
		{
			Debug.Log("Singletons gameobject already exists, destroying this one");
			DestroyImmediate(gameObject);
		}
	}
}
