/*
 * Describes one car: its display data, tuning values, upgrade step counts, required level and list
 * of skins. The selected skin index is persisted in CloudPlayerPrefs under a key built from
 * prefabName, so each car keeps its own choice. GetSelectedSkin reads that index back and uses it
 * to index the skin list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoredCar : MonoBehaviour
{
	

	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
	void Update () {		
	}

	public Transform CarMesh, ShadowMesh;
	
	#region Variables

	public string carDisplayName;

	public string prefabName;

	[Range(1, 20)]
	public float Mass;

	[SerializeField]
	private Sprite _icon;
	public Sprite icon
	{
		get
		{
			// A car without its own icon shows CarManager's default icon.
			if ( _icon == null)
			{
				return CarManager.Instance.DefaultIcon;
			}
			return _icon;
		}
		private set
		{
			_icon = value;
		}
	}

	public Sprite shadowSprite;


	/// <summary>
	/// Each tuning value is a 0 to 1 amount. defaultValues holds the starting set and maxValues the
	/// best reachable set.
	/// </summary>
	[Serializable]
	public class Values
	{
		[Range(0, 1)]
		public float acceleration = 0.5f;

		[Range(0, 1)]
		public float normalMaxSpeed = 0.5f;
		[Range(0, 1)]
		public float boostMaxSpeed = 0.5f;
		[Range(0, 1)]
		public float turnSpeed = 0.5f;
		[Range(0, 1)]
		public float normalfriction = 0.5f;
		[Range(0, 1)]
		public float driftFriction = 0.5f;
		[Range(0, 1)]
		public float boostPerSecond = 0.5f;

		[Range(0, 1)]
		public float offroad = 0.5f;
		
	}

	[Serializable]
	public class CarSkin
	{
		public int price;
		public Color color;
		public string textureName;
	}

	public Values defaultValues = new Values();
	// contains the best possible (max) values
	public Values maxValues = new Values();
	public int speedCount = 5;
	public int accelerationCount = 5;
	public int handlingCount = 5;
	public int nitroCount = 5;
	public int offroadCount = 5;

	public int requiredLevel = 1;
	public List<CarSkin> Textures = new List<CarSkin>();
	#endregion
	
	public CarSkin GetSelectedSkin()
	{
		// The stored index is used without clamping, so it must lie within Textures.
		return Textures[GetSelectedSkinIndex()];
	}

	public CarSkin GetSkin(int id)
	{
		// An out-of-range id returns the first or last skin. The list must not be empty, since the
		// clamp then yields -1 or 0.
		id = Mathf.Clamp(id, 0, Textures.Count - 1);
		return Textures[id];
	}

	public List<string> GetSkinNames()
	{
		List<string> skins = new List<string>();
		foreach (var skin in Textures)
		{
			skins.Add(skin.textureName);
		}
		return skins;
	}

	public int GetSkinId(string name)
	{
		for(int i = 0; i < Textures.Count; ++i)
		{
			if(Textures[i].textureName == name)
			{
				return i;
			}
		}
		
		// An unknown name gives 0, which is the same result as a real match on the first skin.
		return 0;
	}


	public int GetSelectedSkinIndex()
	{
		return CloudPlayerPrefs.Instance.GetInt("selected_skin" + prefabName, 0);
	}
	 
	public void SetSkin(int id)
	{
		// Save runs at once, so the choice is persisted immediately.
		CloudPlayerPrefs.Instance.SetInt("selected_skin" + prefabName, id);
		CloudPlayerPrefs.Instance.Save();
	}
}
