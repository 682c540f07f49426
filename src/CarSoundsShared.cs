/*
 * Holds a car's pools of boost and impact clips and picks one from a given pool at random.
 */
using UnityEngine;
using System.Collections.Generic;

public class CarSoundsShared : MonoBehaviour {

	public List<AudioClip> boost = new List<AudioClip> ();

	public List<AudioClip> carHit = new List<AudioClip> ();
	public List<AudioClip> worldHit = new List<AudioClip> ();

	public List<AudioClip> landingHit = new List<AudioClip> ();

    public AudioClip GetRandomClip(List<AudioClip> list)
    {
        // Integer Random.Range excludes its upper bound, so any index from 0 to Count - 1 can come
        // up; an empty list makes the indexer throw.
        return list[Random.Range(0, list.Count)];
    }
}
