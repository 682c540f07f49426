// Stand-in for the Unity engine's WWW and WWWForm: real HTTP through System.Net.Http on a background task (plain .NET replacement; not the engine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {
	/// <summary>
	/// The shown WWWForm always builds a multipart/form-data body, even when it holds only text
	/// fields. Unity's WWWForm instead sends text-only forms URL-encoded as
	/// application/x-www-form-urlencoded and switches to multipart only once binary data is added.
	/// </summary>
	public class WWW : CustomYieldInstruction {
		static readonly HttpClient client = new HttpClient();
		volatile bool done;
		public string url { get; private set; }
		public byte[] bytes { get; private set; }
		public string error { get; private set; }
		public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();
		public string text { get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); } }
		public bool isDone { get { return done; } }
		public override bool keepWaiting { get { return !done; } }

		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
		// No body means GET, a body means POST.
		public WWW(string url, byte[] postData, Dictionary<string, string> headers) {
			this.url = url;
			var req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
			if (postData != null) req.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (var h in headers)
					if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value)) req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
			Task.Run(() => Send(req));
		}

		async Task Send(HttpRequestMessage req) {
			try {
				using (var resp = await client.SendAsync(req)) {
					bytes = await resp.Content.ReadAsByteArrayAsync();
					var h = new Dictionary<string, string>();
					h["STATUS"] = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
					foreach (var x in resp.Headers.Concat(resp.Content.Headers)) h[x.Key.ToUpperInvariant()] = string.Join(", ", x.Value);
					responseHeaders = h;
					if ((int)resp.StatusCode >= 400) error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
				}
			} catch (Exception e) {
				bytes = new byte[0];
				error = e.InnerException?.Message ?? e.Message;
			}
			done = true;
		}
	}

	// Builds a multipart/form-data body; headers["Content-Type"] names its boundary.
	public class WWWForm {
		readonly List<(string name, byte[] value, bool binary)> fields = new List<(string, byte[], bool)>();
		readonly string boundary = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
		public Dictionary<string, string> headers { get { return new Dictionary<string, string> { ["Content-Type"] = "multipart/form-data; boundary=" + boundary }; } }

		public void AddField(string fieldName, string value) { fields.Add((fieldName, Encoding.UTF8.GetBytes(value), false)); }
		public void AddBinaryData(string fieldName, byte[] contents) { fields.Add((fieldName, contents, true)); }

		public byte[] data {
			get {
				var ms = new MemoryStream();
				void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
				foreach (var f in fields) {
					Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.name + "\"" + (f.binary ? "; filename=\"" + f.name + ".dat\"\r\nContent-Type: application/octet-stream" : "\r\nContent-Type: text/plain; charset=utf-8") + "\r\n\r\n");
					ms.Write(f.value, 0, f.value.Length);
					Write("\r\n");
				}
				Write("--" + boundary + "--\r\n");
				return ms.ToArray();
			}
		}
	}
}
