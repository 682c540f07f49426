// Stand-in for the game's server (plain in-memory HTTP server on 127.0.0.1; not the real backend).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

public class BackendServer {
	class Player {
		public string Device;
		public JsonObject Root;
		public JsonObject Friends = new JsonObject();
		public byte[] Save;
		public int Version;
		public JsonNode Log;
		public HashSet<string> Coupons = new HashSet<string>();
	}

	class Score {
		public int Id;
		public string Level;
		public Player Owner;
		public float Time;
		public int Filter;
		public JsonNode Meta;
	}

	class Match {
		public List<string> Started = new List<string>();
		public Dictionary<string, float> Times = new Dictionary<string, float>();
		public Dictionary<string, DateTime> EndedAt = new Dictionary<string, DateTime>();
		public JsonArray Result;
	}

	class Reply {
		public JsonObject Json = new JsonObject { ["status"] = "ok" };
		public byte[] Raw;
	}

	static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	HttpListener listener;
	Thread thread;
	readonly object gate = new object();
	readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
	readonly List<Score> scores = new List<Score>();
	readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
	readonly JsonArray challenges;
	byte[] sharedSave;
	int nextScoreId = 1;

	public int Port { get; private set; }

	public BackendServer() {
		var file = Path.Combine(AppContext.BaseDirectory, "challenges.json");
		challenges = File.Exists(file) ? (JsonArray)JsonNode.Parse(File.ReadAllText(file)) : new JsonArray();
	}

	public static void Main(string[] args) {
		var server = new BackendServer();
		server.Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
		Console.WriteLine("Backend listening on http://127.0.0.1:" + server.Port);
		Thread.Sleep(Timeout.Infinite);
	}

	public static int FreePort() {
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public void Start(int port) {
		Port = port;
		listener = new HttpListener();
		// The game's URL says localhost; both host names map to the loopback address.
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Prefixes.Add("http://localhost:" + port + "/");
		listener.Start();
		thread = new Thread(Loop) { IsBackground = true };
		thread.Start();
	}

	public void Stop() {
		listener.Close();
		thread.Join();
	}

	void Loop() {
		while (true) {
			HttpListenerContext ctx;
			try {
				ctx = listener.GetContext();
			} catch (Exception) {
				return;
			}
			try {
				Serve(ctx);
			} catch (Exception e) {
				Console.WriteLine("error: " + e.Message);
			}
		}
	}

	void Serve(HttpListenerContext ctx) {
		var req = ctx.Request;
		var path = req.Url.AbsolutePath.Trim('/');
		var reply = new Reply();
		string device = null;
		try {
			var login = req.Headers["login"];
			if (!string.IsNullOrEmpty(login))
				device = (string)JsonNode.Parse(login)["device"];
			byte[] body = ReadBody(req);
			lock (gate)
				Route(path.Split('/'), device, body, req.ContentType ?? "", reply);
		} catch (Exception e) {
			reply.Json = new JsonObject { ["status"] = "error", ["message"] = e.Message };
		}
		Console.WriteLine(req.HttpMethod + " /" + path + " device=" + (device ?? "-") + " -> " + (reply.Raw != null ? reply.Raw.Length + " bytes" : (string)reply.Json["status"]));
		var bytes = reply.Raw ?? Encoding.UTF8.GetBytes(reply.Json.ToJsonString(JsonOptions));
		ctx.Response.StatusCode = 200;
		ctx.Response.ContentType = reply.Raw != null ? "application/octet-stream" : "application/json";
		ctx.Response.ContentLength64 = bytes.Length;
		ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
		ctx.Response.Close();
	}

	static byte[] ReadBody(HttpListenerRequest req) {
		if (!req.HasEntityBody)
			return null;
		var ms = new MemoryStream();
		Stream input = req.InputStream;
		if (req.Headers["Content-Encoding"] == "gzip")
			input = new GZipStream(input, CompressionMode.Decompress);
		input.CopyTo(ms);
		return ms.ToArray();
	}

	void Route(string[] p, string device, byte[] body, string contentType, Reply r) {
		var j = r.Json;
		string head = p[0] + (p.Length > 1 ? "/" + p[1] : "");
		if (head == "load/shared") {
			r.Raw = sharedSave ?? new byte[0];
			return;
		}
		if (device == null)
			throw new Exception("missing login");
		var me = Me(device);
		JsonObject input = body != null && !contentType.StartsWith("multipart/form-data") ? (JsonObject)JsonNode.Parse(body) : null;
		switch (head) {
		case "login":
			j["player"] = me.Root.DeepClone();
			break;
		case "profile/update":
			me.Root = input;
			break;
		case "save":
		case "save/shared": {
			var parts = Multipart(body, contentType);
			if (!parts.ContainsKey("save"))
				throw new Exception("no save field");
			if (head == "save/shared") {
				sharedSave = parts["save"];
				break;
			}
			var meta = JsonNode.Parse(parts["json"]);
			me.Save = parts["save"];
			me.Version = (int)meta["version"];
			me.Log = meta["log"]?.DeepClone();
			break;
		}
		case "load":
			if (me.Save != null)
				j["save"] = new JsonObject { ["version"] = me.Version };
			break;
		case "load/binary":
			r.Raw = me.Save ?? new byte[0];
			break;
		case "highscores/post":
			PostScore(me, p[2], input, j);
			break;
		case "highscores/list":
			if (p.Length == 4 && p[2] == "friends") {
				var friends = FriendsOf(me);
				j["scores"] = Items(Best(p[3]).Where(s => friends.Contains(s.Owner)), false);
			} else {
				int dash = p[3].LastIndexOf('-');
				string country = p[3].Substring(0, dash);
				int filter = int.Parse(p[3].Substring(dash + 1));
				var list = Best(p[2]).Where(s => (country == "ALL" || Country(s.Owner) == country) && (filter == 0 || s.Filter == filter));
				j["scores"] = Items(Slice(list, p[4]), false);
			}
			break;
		case "highscores/show": {
			var s = Best(p[2]).FirstOrDefault(x => x.Owner == Find(p[3]));
			if (s == null)
				throw new Exception("no score");
			j["score"] = Item(s, true);
			break;
		}
		case "highscores/ghost": {
			var s = Best(p[2]).FirstOrDefault();
			if (s == null)
				throw new Exception("no score");
			j["score"] = Item(s, true);
			break;
		}
		case "highscores/metadata": {
			var s = scores.FirstOrDefault(x => x.Id == int.Parse(p[2]));
			if (s == null)
				throw new Exception("no such highscore");
			j["metadata"] = s.Meta?.DeepClone();
			break;
		}
		case "game/start": {
			var m = MatchOf((string)input["game_id"]);
			if (!m.Started.Contains(device))
				m.Started.Add(device);
			break;
		}
		case "game/end":
			j["players"] = EndGame(MatchOf((string)input["game_id"]), device, (float)input["score"]);
			break;
		case "rank/list": {
			string country = p.Length > 3 ? p[3] : "ALL";
			var list = All().Where(x => country == "ALL" || Country(x) == country).OrderByDescending(Rank);
			j["ranks"] = RankItems(Slice(list, p[2]));
			break;
		}
		case "friends":
			j["friends"] = RankItems(FriendsOf(me).OrderByDescending(Rank));
			break;
		case "friends/update":
			me.Friends = (JsonObject)input["friends"].DeepClone();
			break;
		case "accounts/change":
			j["accountChanged"] = ChangeAccount(device, me, (string)input["facebook"], (string)input["social"]);
			break;
		case "challenge/daily":
			j["challenge"] = Challenge();
			break;
		default:
			if (p[0] == "profile" && p.Length == 2) {
				j["profile"] = Find(p[1])?.Root.DeepClone() ?? throw new Exception("no such player");
			} else if (p[0] == "accounts" && p.Length == 2) {
				var list = new JsonArray();
				foreach (var x in All().Where(x => IdOf(x, "facebook") == p[1] || IdOf(x, "social") == p[1]))
					list.Add(new JsonObject { ["device"] = x.Device, ["username"] = Name(x) });
				j["accounts"] = list;
			} else if (p[0] == "coupon" && p.Length == 2) {
				if (!me.Coupons.Add(p[1]))
					throw new Exception("coupon already used");
				j["coupon"] = p[1];
			} else {
				throw new Exception("unknown path /" + string.Join("/", p));
			}
			break;
		}
	}

	Player Me(string device) {
		if (!players.ContainsKey(device)) {
			var root = new JsonObject { ["username"] = "Player", ["country"] = "", ["rank"] = 0, ["wins"] = 0, ["profile"] = new JsonObject() };
			players[device] = new Player { Device = device, Root = root };
		}
		return players[device];
	}

	Player Find(string device) {
		return players.ContainsKey(device) ? players[device] : null;
	}

	IEnumerable<Player> All() {
		return players.Values.Distinct();
	}

	static string Name(Player x) { return (string)x.Root["username"] ?? "Player"; }
	static string Country(Player x) { return (string)x.Root["country"] ?? ""; }
	static int Rank(Player x) { return x.Root["rank"] != null ? (int)x.Root["rank"] : 0; }
	static string IdOf(Player x, string key) { return x.Root[key]?.ToString(); }

	static IEnumerable<T> Slice<T>(IEnumerable<T> list, string range) {
		var ends = range.Split('-');
		int start = int.Parse(ends[0]);
		return list.Skip(start - 1).Take(int.Parse(ends[1]) - start + 1);
	}

	HashSet<Player> FriendsOf(Player me) {
		var set = new HashSet<Player> { me };
		foreach (var key in new[] { "facebook", "social" }) {
			var ids = (me.Friends[key] as JsonArray)?.Select(n => n?.ToString()).ToList() ?? new List<string>();
			foreach (var x in All())
				if (IdOf(x, key) != null && ids.Contains(IdOf(x, key)))
					set.Add(x);
		}
		return set;
	}

	IEnumerable<Score> Best(string level) {
		return scores.Where(s => s.Level == level).OrderBy(s => s.Time).ThenBy(s => s.Id);
	}

	void PostScore(Player me, string level, JsonObject input, JsonObject j) {
		float time = (float)input["score"];
		var best = Best(level).ToList();
		var record = new JsonObject();
		if (best.Count > 0)
			record["worldRecord"] = best[0].Time;
		var local = best.FirstOrDefault(s => Country(s.Owner) == Country(me));
		if (local != null)
			record["localRecord"] = local.Time;
		j["score"] = record;
		var old = best.FirstOrDefault(s => s.Owner == me);
		if (old != null && old.Time <= time)
			return;
		scores.Remove(old);
		scores.Add(new Score { Id = nextScoreId++, Level = level, Owner = me, Time = time, Filter = input["filter"] != null ? (int)input["filter"] : 0, Meta = input["metadata"]?.DeepClone() });
	}

	JsonArray Items(IEnumerable<Score> list, bool meta) {
		var a = new JsonArray();
		foreach (var s in list)
			a.Add(Item(s, meta));
		return a;
	}

	JsonObject Item(Score s, bool meta) {
		var o = new JsonObject { ["id"] = s.Id, ["country"] = Country(s.Owner), ["highscore"] = s.Time, ["username"] = Name(s.Owner), ["filterdata"] = s.Filter, ["playerrank"] = Rank(s.Owner), ["device"] = s.Owner.Device };
		if (meta && s.Meta != null)
			o["metadata"] = s.Meta.DeepClone();
		if (IdOf(s.Owner, "facebook") != null)
			o["facebook"] = IdOf(s.Owner, "facebook");
		if (IdOf(s.Owner, "social") != null)
			o["social"] = IdOf(s.Owner, "social");
		return o;
	}

	static JsonArray RankItems(IEnumerable<Player> list) {
		var a = new JsonArray();
		foreach (var x in list)
			a.Add(new JsonObject { ["device"] = x.Device, ["rank"] = Rank(x), ["username"] = Name(x), ["facebook"] = IdOf(x, "facebook"), ["social"] = IdOf(x, "social") });
		return a;
	}

	Match MatchOf(string id) {
		if (!matches.ContainsKey(id))
			matches[id] = new Match();
		return matches[id];
	}

	// A time of 0 means the player did not finish; those place last.
	JsonObject EndGame(Match m, string device, float time) {
		if (!m.Started.Contains(device))
			m.Started.Add(device);
		if (!m.Times.ContainsKey(device)) {
			m.Times[device] = time;
			m.EndedAt[device] = DateTime.UtcNow;
		}
		var order = m.Times.Keys.OrderBy(d => m.Times[d] > 0 ? m.Times[d] : float.MaxValue).ThenBy(d => m.EndedAt[d]).ToList();
		if (m.Result == null && m.Started.All(m.Times.ContainsKey)) {
			m.Result = new JsonArray();
			for (int i = 0; i < order.Count; i++) {
				int delta = 10 * (order.Count - 1) - 20 * i;
				var x = Me(order[i]);
				x.Root["rank"] = Math.Max(0, Rank(x) + delta);
				if (i == 0)
					x.Root["wins"] = (x.Root["wins"] != null ? (int)x.Root["wins"] : 0) + 1;
				m.Result.Add(new JsonObject { ["device"] = order[i], ["score"] = delta });
			}
		}
		if (m.Result != null)
			return new JsonObject { ["status"] = "done", ["data"] = m.Result.DeepClone() };
		var data = new JsonArray();
		foreach (var d in order)
			data.Add(new JsonObject { ["device"] = d, ["score"] = m.Times[d], ["seconds"] = (int)(DateTime.UtcNow - m.EndedAt[d]).TotalSeconds });
		foreach (var d in m.Started.Where(d => !m.Times.ContainsKey(d)))
			data.Add(new JsonObject { ["device"] = d, ["score"] = null, ["seconds"] = 0 });
		return new JsonObject { ["status"] = "pending", ["data"] = data };
	}

	// Links the id to this device; when another account already holds it, this device switches to that account.
	bool ChangeAccount(string device, Player me, string facebook, string social) {
		string key = facebook != null ? "facebook" : "social";
		string id = facebook ?? social;
		if (id == null)
			throw new Exception("no account id");
		var other = All().FirstOrDefault(x => x != me && IdOf(x, key) == id);
		if (other == null) {
			me.Root[key] = id;
			return false;
		}
		players[device] = other;
		if (!players.ContainsValue(me))
			scores.RemoveAll(s => s.Owner == me);
		return true;
	}

	// Upgrades are 32 bytes of eight floats whose byte patterns read the same in either byte order.
	JsonObject Challenge() {
		if (challenges.Count == 0)
			throw new Exception("no challenges");
		var now = DateTime.UtcNow;
		int day = (int)(now - DateTime.UnixEpoch).TotalDays;
		var c = challenges[day % challenges.Count];
		return new JsonObject {
			["id"] = day,
			["car"] = new JsonObject { ["car"] = (string)c["car"], ["upgrades"] = (string)c["upgrades"] },
			["track"] = (string)c["track"],
			["timetarget"] = (float)c["timetarget"],
			["timeleft"] = (float)(now.Date.AddDays(1) - now).TotalSeconds
		};
	}

	static Dictionary<string, byte[]> Multipart(byte[] body, string contentType) {
		var parts = new Dictionary<string, byte[]>();
		var m = Regex.Match(contentType, "boundary=\"?([^\";]+)");
		if (body == null || !m.Success)
			return parts;
		var delim = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
		var gap = Encoding.ASCII.GetBytes("\r\n\r\n");
		int pos = body.AsSpan().IndexOf(delim);
		while (pos >= 0) {
			int start = pos + delim.Length;
			int rel = body.AsSpan(start).IndexOf(delim);
			if (rel < 0)
				break;
			int next = start + rel;
			int hdr = body.AsSpan(start, next - start).IndexOf(gap);
			if (hdr >= 0) {
				var name = Regex.Match(Encoding.UTF8.GetString(body, start, hdr), "name=\"([^\"]*)\"");
				int from = start + hdr + 4, to = next - 2;
				if (name.Success && to >= from)
					parts[name.Groups[1].Value] = body[from..to];
			}
			pos = next;
		}
		return parts;
	}
}
