// Stand-in for the Photon networking client (classic API): plain, in-process, one local player; not the vendor's library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using UnityEngine;
using Object = UnityEngine.Object;
using DictionaryEntry = System.Collections.DictionaryEntry;

namespace ExitGames.Client.Photon {
	public class Hashtable : System.Collections.Hashtable { }

	public delegate byte[] SerializeMethod(object customObject);
	public delegate object DeserializeMethod(byte[] serializedCustomObject);

	public class PhotonPeer {
		internal static readonly Dictionary<Type, (byte code, SerializeMethod write, DeserializeMethod read)> customTypes = new Dictionary<Type, (byte, SerializeMethod, DeserializeMethod)>();
		public long BytesIn { get; internal set; }
		public int DisconnectTimeout = 10000;

		public static bool RegisterType(Type customType, byte code, SerializeMethod serializeMethod, DeserializeMethod constructor) {
			if (customTypes.ContainsKey(customType) || customTypes.Values.Any(t => t.code == code)) return false;
			customTypes[customType] = (code, serializeMethod, constructor);
			return true;
		}
	}

	// Numbers on the wire are big-endian.
	public static class Protocol {
		public static void Serialize(float value, byte[] target, ref int targetOffset) {
			System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(target.AsSpan(targetOffset), value);
			targetOffset += 4;
		}
		public static void Deserialize(out float value, byte[] source, ref int offset) {
			value = System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(source.AsSpan(offset));
			offset += 4;
		}
	}
}

namespace Photon {
	public class MonoBehaviour : UnityEngine.MonoBehaviour {
		public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
	}
}

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public interface IPunObservable {
	void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
}

public enum PhotonTargets { All, Others, MasterClient, AllBuffered }
public enum DisconnectCause { ExceptionOnConnect, TimeoutDisconnect, DisconnectByServer, DisconnectByServerLogic, Exception }
public enum LobbyType { Default, SqlLobby }
public enum MatchmakingMode { FillRoom }

public class TypedLobby {
	public string Name;
	public LobbyType Type;
	public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
}

public class RoomOptions {
	public bool isVisible = true;
	public bool isOpen = true;
	public byte maxPlayers;
	public Hashtable customRoomProperties;
	public string[] customRoomPropertiesForLobby = new string[0];
}

public class PhotonPlayer {
	public int ID { get; internal set; }
	public string name;
	public Hashtable customProperties { get; } = new Hashtable();
	internal PhotonPlayer(int id) { ID = id; }

	// Merges into the local table at once, in a room or not; a null value removes its key.
	public void SetCustomProperties(Hashtable propertiesToSet) { PhotonNetwork.Merge(customProperties, propertiesToSet); }
	public override bool Equals(object o) { return o is PhotonPlayer p && p.ID == ID; }
	public override int GetHashCode() { return ID; }
	public override string ToString() { return "#" + ID + " '" + name + "'"; }
}

public class RoomInfo {
	internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
	internal string lobby;
	internal bool visible;
	internal int lastActor;
	public string name { get; internal set; }
	public int playerCount { get { return players.Count; } }
	public int maxPlayers { get; set; }
	public bool open { get; set; }
	public Hashtable customProperties { get; } = new Hashtable();
	internal bool full { get { return maxPlayers > 0 && players.Count >= maxPlayers; } }
}

public class Room : RoomInfo {
	internal Room(string name, RoomOptions options, TypedLobby lobby) {
		this.name = name;
		this.lobby = lobby?.Name ?? "";
		visible = options.isVisible;
		open = options.isOpen;
		maxPlayers = options.maxPlayers;
		if (options.customRoomProperties != null) PhotonNetwork.Merge(customProperties, options.customRoomProperties);
	}
	public void SetCustomProperties(Hashtable propertiesToSet) { PhotonNetwork.Merge(customProperties, propertiesToSet); }
}

public struct PhotonMessageInfo {
	public readonly PhotonPlayer sender;
	public readonly double timestamp;
	public readonly PhotonView photonView;
	public PhotonMessageInfo(PhotonPlayer player, int timestamp, PhotonView view) { sender = player; this.timestamp = timestamp / 1000.0; photonView = view; }
}

public class PhotonStream {
	readonly List<object> data;
	int read;
	public PhotonStream(bool write, object[] incomingData) { isWriting = write; data = new List<object>(incomingData ?? new object[0]); }
	public bool isWriting { get; private set; }
	public void SendNext(object obj) { if (isWriting) data.Add(obj); }
	public object ReceiveNext() { return data[read++]; }
}

public class PhotonView : Photon.MonoBehaviour {
	public int viewID;
	// The player that instantiated this view; null for a view placed in a scene, which the master client runs.
	public PhotonPlayer owner { get; internal set; }
	public bool isMine { get { return owner != null ? owner.Equals(PhotonNetwork.player) : PhotonNetwork.isMasterClient; } }

	// With one client, All, AllBuffered and MasterClient run here at once; Others reach nobody.
	public void RPC(string methodName, PhotonTargets target, params object[] parameters) {
		if (!InRoom(methodName) || target == PhotonTargets.Others) return;
		if (target != PhotonTargets.MasterClient || PhotonNetwork.isMasterClient) Execute(methodName, parameters);
	}
	public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters) {
		if (InRoom(methodName) && PhotonNetwork.player.Equals(targetPlayer)) Execute(methodName, parameters);
	}

	static bool InRoom(string method) {
		if (!PhotonNetwork.inRoom) Debug.LogError("RPC " + method + " can only be sent in a room.");
		return PhotonNetwork.inRoom;
	}

	// Runs the [PunRPC] method of that name whose parameters fit the arguments (plus a trailing PhotonMessageInfo) on
	// every behaviour of this GameObject, active or not.
	void Execute(string methodName, object[] parameters) {
		var args = new List<object>(parameters ?? new object[0]);
		var info = new PhotonMessageInfo(PhotonNetwork.player, PhotonNetwork.ServerTimestamp, this);
		bool found = false;
		foreach (var mb in GetComponents<UnityEngine.MonoBehaviour>()) {
			MethodInfo m = PhotonNetwork.Methods(mb.GetType(), methodName).FirstOrDefault(x => x.IsDefined(typeof(PunRPC), true) && Fits(x.GetParameters(), args));
			if (m == null) continue;
			found = true;
			var call = new List<object>(args);
			if (m.GetParameters().Length > args.Count) call.Add(info);
			PhotonNetwork.Invoke(mb, m, call.ToArray());
		}
		if (!found) Debug.LogError("PhotonView with ID " + viewID + ": no [PunRPC] method " + methodName + " fits the arguments (" + string.Join(", ", args.Select(a => a?.GetType().Name ?? "null")) + ").");
	}

	static bool Fits(ParameterInfo[] ps, List<object> args) {
		int n = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? ps.Length - 1 : ps.Length;
		if (n != args.Count) return false;
		for (int i = 0; i < n; i++)
			if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
		return true;
	}

	// The owner writes its observed components' state; with one client the written stream reaches nobody.
	internal void Serialize() {
		var stream = new PhotonStream(true, null);
		var info = new PhotonMessageInfo(PhotonNetwork.player, PhotonNetwork.ServerTimestamp, this);
		foreach (var c in GetComponents<IPunObservable>()) c.OnPhotonSerializeView(stream, info);
	}
}

// The client's service loop: the answers to room operations asked on an earlier frame, the server's answers to each
// send (so BytesIn grows), OnPhotonSerializeView at sendRateOnSerialize, and the disconnect callback on the frame after Disconnect.
class PhotonService : UnityEngine.MonoBehaviour {
	internal readonly List<Action> answers = new List<Action>();
	internal bool disconnectPending;
	float nextSend, nextSerialize;

	void Update() {
		var due = answers.ToList();
		answers.Clear();
		foreach (var answer in due) answer();
		if (disconnectPending) { disconnectPending = false; PhotonNetwork.Send("OnDisconnectedFromPhoton"); }
		if (!PhotonNetwork.connected) return;
		if (Time.time >= nextSend) {
			nextSend = Time.time + 1f / PhotonNetwork.sendRate;
			// Real Photon counts the bytes actually received, but this stub only adds a fixed 12
			// to BytesIn at each send tick, so the value shows activity rather than traffic.
			PhotonNetwork.networkingPeer.BytesIn += 12;
		}
		if (PhotonNetwork.inRoom && Time.time >= nextSerialize) {
			nextSerialize = Time.time + 1f / PhotonNetwork.sendRateOnSerialize;
			foreach (var view in Object.FindObjectsOfType<PhotonView>()) if (view.isMine) view.Serialize();
		}
	}
}

public static class PhotonNetwork {
	static readonly List<Room> rooms = new List<Room>();
	static readonly List<GameObject> instantiated = new List<GameObject>();
	static PhotonService service;
	static int lastViewId;

	public static readonly PhotonPeer networkingPeer = new PhotonPeer();
	public static PhotonPlayer player { get; } = new PhotonPlayer(-1);
	public static bool connected { get; private set; }
	public static Room room { get; private set; }
	public static bool inRoom { get { return room != null; } }
	public static bool isMasterClient { get { return room != null; } }
	public static PhotonPlayer[] playerList { get { return room != null ? room.players.ToArray() : new[] { player }; } }
	public static string playerName { get { return player.name; } set { player.name = value; } }
	/// <summary>
	/// PUN returns the server's synchronized clock, which all clients share; this stub returns the
	/// local Time.time.
	/// </summary>
	public static double time { get { return Time.time; } }
	internal static int ServerTimestamp { get { return (int)(Time.time * 1000); } }
	public static bool automaticallySyncScene;
	public static bool autoJoinLobby = true;
	public static int sendRate = 20;
	public static int sendRateOnSerialize = 10;
	public static float BackgroundTimeout = 60;

	/// <summary>
	/// PUN returns the measured round-trip time to the server; this stub always returns 0.
	/// </summary>
	public static int GetPing() { return 0; }
	/// <summary>
	/// This stub ignores automaticallySyncScene and only loads the level locally; PUN's LoadLevel
	/// also publishes the level to the room so that other clients follow.
	/// </summary>
	public static void LoadLevel(string levelName) { Application.LoadLevel(levelName); }

	/// <summary>
	/// PUN reads its server settings and connects asynchronously, with callbacks arriving on later
	/// frames. This stub ignores gameVersion, counts as connected at once, and sends
	/// OnConnectedToPhoton and the lobby callbacks before it returns.
	/// </summary>
	public static bool ConnectUsingSettings(string gameVersion) {
		if (connected) return false;
		connected = true;
		EnsureService();
		Send("OnConnectedToPhoton");
		InLobby();
		return true;
	}

	// Leaves the room and forgets every room (they lived only while this client did); OnDisconnectedFromPhoton comes
	// on the next frame, as it does from the server. Also the way to start over between tests.
	public static void Disconnect() {
		if (room != null) Leave();
		rooms.Clear();
		service?.answers.Clear();
		if (!connected) return;
		connected = false;
		if (service != null) service.disconnectPending = true;
	}

	public static RoomInfo[] GetRoomList() { return connected ? rooms.Where(r => r.visible && r.lobby == "").ToArray() : new RoomInfo[0]; }

	// Room operations are sent now and answered by the service loop on the next frame.
	public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby) {
		if (!Ready()) return false;
		return Answer(() => {
			if (rooms.Any(r => r.name == roomName)) { Join(roomName); return; }
			var created = new Room(roomName, roomOptions ?? new RoomOptions(), typedLobby);
			rooms.Add(created);
			Enter(created, true);
		});
	}

	public static bool JoinRoom(string roomName) {
		return Ready() && Answer(() => Join(roomName));
	}
	static void Join(string roomName) {
		Room r = rooms.Find(x => x.name == roomName);
		if (r != null && r.open && !r.full) Enter(r, false);
		else Send("OnPhotonJoinRoomFailed", new object[] { (short)(r == null ? 32758 : !r.open ? 32764 : 32765), r == null ? "Game does not exist" : !r.open ? "Game closed" : "Game full" });
	}

	// A room matches when it is open, not full, in the same lobby and fits the expected properties and the SQL filter.
	public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, byte expectedMaxPlayers, MatchmakingMode matchingType, TypedLobby typedLobby, string sqlLobbyFilter) {
		if (!Ready()) return false;
		return Answer(() => {
			Room r = rooms.FirstOrDefault(x => x.open && !x.full && x.lobby == (typedLobby?.Name ?? "")
				&& (expectedMaxPlayers == 0 || x.maxPlayers == expectedMaxPlayers)
				&& (expectedCustomRoomProperties == null || expectedCustomRoomProperties.Cast<DictionaryEntry>().All(e => Equals(x.customProperties[e.Key], e.Value)))
				&& SqlMatches(x, sqlLobbyFilter));
			if (r != null) Enter(r, false);
			else Send("OnPhotonRandomJoinFailed", new object[] { (short)32760, "No match found" });
		});
	}

	// The client is out of the room at once; OnLeftRoom and the lobby come with the answer.
	public static bool LeaveRoom() {
		if (room == null) return false;
		Leave();
		return Answer(() => { Send("OnLeftRoom"); InLobby(); });
	}

	/// <summary>
	/// This stub ignores the group argument, which PUN uses as the interest group. For a prefab
	/// without a PhotonView, PUN logs an error and returns null, while this stub adds a PhotonView
	/// and goes on.
	/// </summary>
	public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, int group) {
		GameObject prefab = Resources.Load<GameObject>(prefabName);
		if (room == null || prefab == null) {
			Debug.LogError("PhotonNetwork.Instantiate " + prefabName + ": " + (room == null ? "not in a room." : "no such prefab in Resources."));
			return null;
		}
		GameObject go = Object.Instantiate(prefab, position, rotation);
		PhotonView view = go.GetComponent<PhotonView>();
		if (view == null) view = go.AddComponent<PhotonView>();
		view.owner = player;
		view.viewID = player.ID * 1000 + ++lastViewId;
		instantiated.Add(go);
		Call(go.GetComponents<UnityEngine.MonoBehaviour>(), "OnPhotonInstantiate", new PhotonMessageInfo(player, ServerTimestamp, view));
		return go;
	}

	static bool Ready() {
		if (connected && room == null) return true;
		Debug.LogError(connected ? "Already in a room." : "Not connected.");
		return false;
	}

	static bool Answer(Action answer) {
		EnsureService();
		service.answers.Add(answer);
		return true;
	}

	static void Enter(Room r, bool created) {
		r.players.Add(player);
		player.ID = ++r.lastActor;
		room = r;
		if (created) Send("OnCreatedRoom");
		Send("OnJoinedRoom");
	}

	// On leaving, the objects this client instantiated go with it.
	static void Leave() {
		room.players.Remove(player);
		room = null;
		foreach (var go in instantiated) if (go != null) Object.Destroy(go);
		instantiated.Clear();
	}

	static void InLobby() {
		if (!autoJoinLobby) { Send("OnConnectedToMaster"); return; }
		Send("OnJoinedLobby");
		Send("OnReceivedRoomListUpdate");
	}

	static void EnsureService() {
		if (service != null) return;
		var go = new GameObject("PhotonService");
		Object.DontDestroyOnLoad(go);
		service = go.AddComponent<PhotonService>();
	}

	/// <summary>
	/// Photon's SQL lobby filters accept OR, parentheses and more. This stub splits only on AND and
	/// accepts clauses of the form property, comparison, value. A room fails when a clause does not
	/// parse or names a property the room lacks. Values that both parse as numbers are compared as
	/// numbers, and all others by ordinal string. Photon applies the filter only in SQL lobbies,
	/// but this stub applies it whatever the lobby type.
	/// </summary>
	static bool SqlMatches(RoomInfo r, string filter) {
		if (string.IsNullOrEmpty(filter)) return true;
		foreach (string clause in Regex.Split(filter, @"\s+AND\s+", RegexOptions.IgnoreCase)) {
			Match m = Regex.Match(clause, @"^\s*(\w+)\s*(>=|<=|<>|!=|=|<|>)\s*'?([^']*)'?\s*$");
			object v = m.Success ? r.customProperties[m.Groups[1].Value] : null;
			if (v == null) return false;
			string want = m.Groups[3].Value, op = m.Groups[2].Value;
			int c = double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
				&& double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out double b) ? a.CompareTo(b) : string.CompareOrdinal(v.ToString(), want);
			if (!(op == "=" ? c == 0 : op == "<>" || op == "!=" ? c != 0 : op == ">=" ? c >= 0 : op == "<=" ? c <= 0 : op == ">" ? c > 0 : c < 0)) return false;
		}
		return true;
	}

	internal static void Merge(Hashtable into, Hashtable props) {
		foreach (var e in props.Cast<DictionaryEntry>().ToList())
			if (e.Value == null) into.Remove(e.Key); else into[e.Key] = e.Value;
	}

	// Callbacks go by name to every MonoBehaviour of the active objects, private methods included.
	internal static void Send(string callback, object arg = null) { Call(Object.FindObjectsOfType<UnityEngine.MonoBehaviour>(), callback, arg); }
	static void Call(IEnumerable<UnityEngine.MonoBehaviour> targets, string callback, object arg) {
		foreach (var mb in targets) if (mb != null) mb.CallMethod(callback, arg);
	}

	internal static IEnumerable<MethodInfo> Methods(Type type, string name) {
		for (Type t = type; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
			foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				if (m.Name == name) yield return m;
	}

	internal static void Invoke(UnityEngine.MonoBehaviour target, MethodInfo m, object[] args) {
		try { m.Invoke(target, args); }
		catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
	}
}
