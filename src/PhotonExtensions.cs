/*
 * Extension helpers that read a Photon player's custom properties by key and fall back to a
 * default when the key is absent. They also read and set the boolean "ready" flag used for custom
 * races.
 */
using UnityEngine;
using System.Collections;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public static class PhotonExtensions {

		public static string GetUsername (this PhotonPlayer player) { return GetCustomString (player, "username", "Player"); }

		public static string GetCustomString (this PhotonPlayer player, string key, string defaultValue = "") {
				if (player.customProperties.ContainsKey (key))
						return player.customProperties [key].ToString ();
				return defaultValue;
		}

		public static int GetCustomInt (this PhotonPlayer player, string key, int defaultValue = 0) {
				if (player.customProperties.ContainsKey (key))
						return (int)player.customProperties [key];
				return defaultValue;
		}

		public static float GetCustomFloat (this PhotonPlayer player, string key, float defaultValue = 0) {
				if (player.customProperties.ContainsKey (key))
						return (float)player.customProperties [key];
				return defaultValue;
		}

		public static bool IsReadyForCustomRace (this PhotonPlayer player) {
				return player.customProperties.ContainsKey ("ready") && (bool)player.customProperties ["ready"];
		}

		public static void SetReadyForCustomRace (this PhotonPlayer player, bool ready) {
				// The flag is written to the local player's properties, whichever player this is
				// called on.
				Hashtable h = PhotonNetwork.player.customProperties;
				h ["ready"] = ready;
				PhotonNetwork.player.SetCustomProperties (h);
		}
}
