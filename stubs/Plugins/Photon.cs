// Stand-in for the Photon networking client (classic API): plain, in-process, one local player; not the vendor's library.
using UnityEngine;

namespace Photon {
	public class MonoBehaviour : UnityEngine.MonoBehaviour {
		public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
	}
}

public class PhotonView : Photon.MonoBehaviour {
}

public static class PhotonNetwork {
	public static bool inRoom { get { return false; } }
	public static double time { get { return Time.time; } }
}
