/*
 * Singleton that connects to Photon and runs two multiplayer flows: rank-based matchmaking and
 * custom race rooms. Matchmaking tries random joins in the SQL lobby "mm", filtered on room
 * property C0 around the player's rank. Each failure widens the range by rankStep until
 * maxRankLimit, after which it creates its own room. In both flows, Update has the master client
 * close the room and load a level once enough players are waiting or all of them are ready. The
 * static mode flags carry state between calls and are cleared by Reset on leaving, disconnecting
 * or returning to "mainmenu".
 */
using UnityEngine;
using System.Collections;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class PhotonHelper : Photon.MonoBehaviour {

		public static PhotonHelper Instance = null;

		public static bool IsMatchmaking;
		public static bool IsCustomRace;
		public static string CustomRaceRoom;

		public int startRankLimit = 100;
		public int maxRankLimit = 300;
		public int rankStep =20;

		private int rankLimit = 100;
		public int minimumPlayers = 2;
		public byte matchMakingPlayers = 4;
		public float waitForPlayers = 5;
		private bool gameRoomJoined;
		public float matchmakingTimer { get; private set; }

		private float offlineTimer = 0;
		private long bytesIn = 0;


		/// <summary>
		/// Only the first instance becomes Instance and subscribes to the login and profile events.
		/// </summary>
		void Awake () {
				if (Instance == null) {
						Instance = this;
						Backend.OnLogin += OnBackendLogin;
					ProfileHelper.OnProfileChanged+=OnProfileChanged;
				}
		}

		void OnDestroy () {
			Backend.OnLogin -= OnBackendLogin;
			ProfileHelper.OnProfileChanged-=OnProfileChanged;
		}

	void OnProfileChanged(){
		UpdateCustomProperties ();
	}
	/// <summary>
	/// Copies the username, rank, facebook and social values from the profile into the local
	/// player's properties, which other clients can read.
	/// </summary>
	void UpdateCustomProperties(){
		Hashtable h = PhotonNetwork.player.customProperties;
		h["username"]=Profile.GetProfile().GetUsername();
		h["rank"]=Profile.GetProfile().root.GetInt("rank",0);
		h["facebook"]=Profile.GetProfile().root.GetString("facebook",string.Empty);
		h["social"]=Profile.GetProfile().root.GetString("social",string.Empty);
		PhotonNetwork.player.SetCustomProperties(h);
	}

		void OnBackendLogin (bool success) {
				if (success) {
						UpdateCustomProperties ();
				}
		}

		void OnLevelWasLoaded (int level) {
				if (Application.loadedLevelName == "mainmenu")
						Reset ();
		}

		public void ConnectPhoton () {
				if (PhotonNetwork.connected) {
						Debug.Log ("Already connected to photon.");
						return;
				}
		
				Debug.Log ("Connecting to photon...");
				// DisconnectTimeout is in milliseconds (5000 is 5 s); HandleDisconnect reuses it
				// for its own byte-traffic timeout.
				PhotonNetwork.automaticallySyncScene = true;
				PhotonNetwork.sendRate = 10;
				PhotonNetwork.sendRateOnSerialize = 10;
				PhotonNetwork.autoJoinLobby = true;
				PhotonNetwork.playerName = Backend.Instance.myDevice;
				PhotonNetwork.BackgroundTimeout = 5;
				PhotonNetwork.networkingPeer.DisconnectTimeout = 5000;

				// Type code 99 lets CarProperties.Values be sent through Photon with its own
				// serializers; this is done before connecting.
				PhotonPeer.RegisterType (typeof(CarProperties.Values), 99, CarProperties.Values.Serialize, CarProperties.Values.DeSerialize);
				// Passing the app version as the game version means only clients with the same
				// Application.version are matched together.
				PhotonNetwork.ConnectUsingSettings (Application.version);
				Debug.Log ("Photon connect using version: " + Application.version);
		}

		//Game mode

		public void Matchmaking () {
				Debug.Log ("Matchmaking");
				IsMatchmaking = true;
				GameManager.MultiplayerSettings ();
				if (PhotonNetwork.room == null) {
						// Each new matchmaking run starts again from the narrowest rank range.
						rankLimit = startRankLimit;
						JoinMatchmakingRoom ();
				} else {
						Debug.Log ("Not doing matchmaking because already in room!");
				}

		}

		public void CustomRace () {
				Debug.Log ("Custom Race");
				IsCustomRace = true;
				GameManager.MultiplayerSettings ();
				if (PhotonNetwork.room == null) {
						JoinCustomRaceRoom ();
				} else {
						// Already in a room: the master client reopens it to new players.
						if (PhotonNetwork.isMasterClient)
							PhotonNetwork.room.open = true;
				}
		}

		private void JoinCustomRaceRoom () {
				if (PhotonNetwork.room == null) {
						// With no room name set, it creates a room named device id plus timestamp
						// and shows its display name to the lobby through the "name" property.
						// Otherwise it joins the named room and clears the name, so a failed join
						// retried by OnPhotonJoinRoomFailed creates a new room instead.
						if (string.IsNullOrEmpty (CustomRaceRoom)) {
								string newRoom = UniqueRoomName ();
								Hashtable roomProperties = new Hashtable ();
								roomProperties ["name"] = (!string.IsNullOrEmpty (RoomCreateController.roomName)) ? RoomCreateController.roomName : Profile.GetProfile ().GetUsername () + " 's room";
	
								RoomOptions roomOptions = new RoomOptions ();
								roomOptions.isVisible = true;
								roomOptions.isOpen = true;
								roomOptions.maxPlayers = (byte)SettingsManager.GetInt ("customRaceMaxPlayers");
								roomOptions.customRoomProperties = roomProperties;
								roomOptions.customRoomPropertiesForLobby = new string[] { "name" };
								Debug.Log ("Create custom race room: " + newRoom);
								PhotonNetwork.JoinOrCreateRoom (newRoom, roomOptions, null);
						} else {
								Debug.Log ("Join custom race room: " + CustomRaceRoom);
								PhotonNetwork.JoinRoom (CustomRaceRoom);
								CustomRaceRoom = null;
						}
				}
		}

		private void JoinMatchmakingRoom () {

				if (PhotonNetwork.room == null) {
						Debug.Log ("Join room with matchmaking, limit: " + rankLimit + " (rank: " + Profile.GetProfile ().root.GetInt ("rank", 0) + ")");
						// The range is centred on the rank: rank 150 with limit 100 accepts C0
						// from 100 to 200, and rank 20 is clamped to 0..100.
						int minimum = Profile.GetProfile ().root.GetInt ("rank", 0) - rankLimit / 2;
						if (minimum < 0)
								minimum = 0;
						string constraints = string.Format ("C0 >= {0} AND C0 <= {1}", minimum, minimum + rankLimit);
						PhotonNetwork.JoinRandomRoom (null, 0, MatchmakingMode.FillRoom, new TypedLobby ("mm", LobbyType.SqlLobby), constraints);
				}
		}

		string UniqueRoomName () {
				string room = Backend.Instance.myDevice + "-" + Utils.Timestamp ();
				return room;
		}

		//Random match

		//User could create empty room, don't care
		public virtual void OnPhotonRandomJoinFailed (object[] codeAndMsg) {
				// The limit grows 100, 120 and so on up to 300, so up to 11 joins are tried before
				// a room is created and the limit is reset.
				if (IsMatchmaking) {
						if (rankLimit < maxRankLimit) {
								rankLimit += rankStep;
								JoinMatchmakingRoom ();
						} else {
								rankLimit = startRankLimit;
								CreateMatchmakingRoom ();
						}
			
				}

		}

		public virtual void OnPhotonCreateRoomFailed (object[] codeAndMsg) {
				Debug.LogError ("OnPhotonCreateRoomFailed");
				// Matchmaking also resets rankLimit, so the search starts over from the narrow
				// range.
				if (IsMatchmaking)
						Matchmaking ();
				else if (IsCustomRace)
						JoinCustomRaceRoom ();
		}

		public virtual void OnPhotonJoinRoomFailed (object[] codeAndMsg) {
				Debug.LogError ("OnPhotonJoinRoomFailed");
				if (IsMatchmaking)
						Matchmaking ();
				else if (IsCustomRace)
						JoinCustomRaceRoom ();
		}

		public virtual void OnConnectionFail (DisconnectCause cause) {
				Debug.LogError ("OnConnectionFail: " + cause);
		}

		public virtual void OnLeftRoom () {
				Reset ();
		}

		private void Reset () {
				IsMatchmaking = false;
				gameRoomJoined = false;
				// Custom race mode survives only while the client is still in a room.
				IsCustomRace = IsCustomRace && PhotonNetwork.room != null;
				CustomRaceRoom = null;
				// Clears the local ready flag, so a new custom race needs everyone to confirm
				// again.
				PhotonExtensions.SetReadyForCustomRace (PhotonNetwork.player, false);
		}

		public virtual void OnDisconnectedFromPhoton () {
				Debug.Log ("Disconnected from photon");
				Reset ();
		}

		public virtual void OnFailedToConnectToPhoton (DisconnectCause cause) {
				Debug.LogError ("OnFailedToConnectToPhoton: " + cause);
		}

		private void CreateMatchmakingRoom () {
				if (PhotonNetwork.room == null) {

						Debug.Log ("Create matchmaking room");
				
						Hashtable props = new Hashtable ();
						// The room's C0 is the creator's rank, listed in the lobby so other
						// players' SQL filters can match it.
						props ["C0"] = Profile.GetProfile ().root.GetInt ("rank", 0);
				
						RoomOptions roomOptions = new RoomOptions ();
						roomOptions.isVisible = true;
						roomOptions.isOpen = true;
						roomOptions.maxPlayers = matchMakingPlayers;
						roomOptions.customRoomProperties = props;
						roomOptions.customRoomPropertiesForLobby = new string[]{ "C0" };

						PhotonNetwork.JoinOrCreateRoom (UniqueRoomName (), roomOptions, new TypedLobby ("mm", LobbyType.SqlLobby));
				}
		}

		public static PhotonPlayer GetPlayer (string name) {
				// Matches PhotonPlayer.name, which ConnectPhoton sets to the device id; returns
				// null if no player matches.
				foreach (PhotonPlayer p in PhotonNetwork.playerList) {
						if (p.name == name)
								return p;
				}
				return null;
		}

		public static void UpdateUsername (string username) {

				Hashtable h = PhotonNetwork.player.customProperties;
				h ["username"] = username;
				PhotonNetwork.player.SetCustomProperties (h);
		}

		public void CancelMatchmaking () {
				if (IsMatchmaking) {
						IsMatchmaking = false;
						//Leave room
						if ( PhotonNetwork.room != null) {
								PhotonNetwork.LeaveRoom ();
						}
				}
		}

		void Update () {
				HandleDisconnect ();

				// While a GameManager exists, the room start logic is skipped; the connection
				// watchdog above still runs.
				if (GameManager.Instance != null)
						return;

				if (!gameRoomJoined && IsMatchmaking) {
						HandleMatchmaking ();
				} else if (!gameRoomJoined && IsCustomRace) {
						HandleCustomRace ();
				}
		}

		private void HandleDisconnect () {
				// offlineTimer counts time since BytesIn last changed. If connected with no new
				// bytes for DisconnectTimeout (5 s), it disconnects. When offline in the MULTI
				// menu, it retries connecting every 5 s.
				offlineTimer += Time.deltaTime;
				if (PhotonNetwork.connected) {
						if (PhotonNetwork.networkingPeer.BytesIn == bytesIn) {
								if (offlineTimer * 1000 >= PhotonNetwork.networkingPeer.DisconnectTimeout) {
										Debug.LogError ("Custom disconnect because timeout");
										PhotonNetwork.Disconnect ();	
										offlineTimer = 0;
								}

						} else {
								bytesIn = PhotonNetwork.networkingPeer.BytesIn;
								offlineTimer = 0;
						}
				} else {
						if (MenuStateController.Instance != null && MenuStateController.Instance.GetMenu ().state == MenuState.MULTI) {
								if (offlineTimer >= 5) {
										ConnectPhoton ();
										offlineTimer = 0;
								}
						}


				}


		}

		private void HandleMatchmaking () {
				// matchmakingTimer starts once minimumPlayers are in the room and goes back to 0
				// if the count drops below that.
				if (PhotonNetwork.room != null && PhotonNetwork.room.playerCount >= minimumPlayers) {
						matchmakingTimer += Time.deltaTime;

						int emptySlots = matchMakingPlayers - PhotonNetwork.room.playerCount;

						// The wait scales with empty slots: with 4 slots and 2 players it is 10 s,
						// with 3 players 5 s, and a full room starts at once. Only the master
						// client closes the room and loads a random level; gameRoomJoined stops
						// further checks.
						if (emptySlots == 0 || matchmakingTimer >= emptySlots * waitForPlayers) {
								if (PhotonNetwork.isMasterClient) {
										Debug.Log ("Matchmaking: ready");
										gameRoomJoined = true;
										PhotonNetwork.room.open = false;
										PhotonNetwork.LoadLevel (LevelManager.Instance.GetRandomLevel ().SceneName);
								}
											
						}
				} else {
						matchmakingTimer = 0;
				}
		}

		private void HandleCustomRace () {
				if (PhotonNetwork.room != null) {
						int readyCount = 0;
						foreach (PhotonPlayer p in PhotonNetwork.playerList) {
								if (p.IsReadyForCustomRace ()) {
										readyCount++;
								}
						}
						// Starts only when at least two players are present and every player in
						// the room is ready.
						if (readyCount > 1 && readyCount == PhotonNetwork.room.playerCount && PhotonNetwork.isMasterClient) {
								Debug.Log ("CustomRace: ready");
								gameRoomJoined = true;
								PhotonNetwork.room.open = false;
								PhotonNetwork.LoadLevel (LevelManager.Instance.GetSelectedLevel ().SceneName);
						}
				}

		}
	
}
