// Stand-in for the SimpleJson plug-in (plain .NET replacement on System.Text.Json; not the plug-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SimpleJson {
	public class JsonObject : Dictionary<string, object> {
		public override string ToString() {
			return SimpleJson.SerializeObject(this);
		}
	}

	public class JsonArray : List<object> {
		public override string ToString() {
			return SimpleJson.SerializeObject(this);
		}
	}

	public static class SimpleJson {
		static readonly JsonWriterOptions writerOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		/// <summary>
		/// Only casts what Read builds (JsonObject, JsonArray, string, long, double, bool or null),
		/// so any other T throws here; the SimpleJson plug-in fills other types from the JSON.
		/// </summary>
		public static T DeserializeObject<T>(string json) {
			using (JsonDocument doc = JsonDocument.Parse(json))
				return (T)Read(doc.RootElement);
		}

		public static string SerializeObject(object value) {
			using (MemoryStream stream = new MemoryStream()) {
				using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, writerOptions))
					Write(writer, value);
				return System.Text.Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		static object Read(JsonElement e) {
			switch (e.ValueKind) {
				case JsonValueKind.Object:
					JsonObject obj = new JsonObject();
					foreach (JsonProperty p in e.EnumerateObject())
						obj[p.Name] = Read(p.Value);
					return obj;
				case JsonValueKind.Array:
					JsonArray arr = new JsonArray();
					foreach (JsonElement item in e.EnumerateArray())
						arr.Add(Read(item));
					return arr;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					long l;
					if (e.TryGetInt64(out l))
						return l;
					return e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		static void Write(Utf8JsonWriter w, object value) {
			switch (value) {
				case null: w.WriteNullValue(); break;
				case string s: w.WriteStringValue(s); break;
				case bool b: w.WriteBooleanValue(b); break;
				case float f: w.WriteNumberValue(f); break;
				case double d: w.WriteNumberValue(d); break;
				case decimal m: w.WriteNumberValue(m); break;
				case ulong u: w.WriteNumberValue(u); break;
				case sbyte: case byte: case short: case ushort: case int: case uint: case long:
					w.WriteNumberValue(Convert.ToInt64(value)); break;
				case IDictionary dict:
					w.WriteStartObject();
					foreach (DictionaryEntry entry in dict) {
						w.WritePropertyName(Convert.ToString(entry.Key));
						Write(w, entry.Value);
					}
					w.WriteEndObject();
					break;
				case IEnumerable list:
					w.WriteStartArray();
					foreach (object item in list)
						Write(w, item);
					w.WriteEndArray();
					break;
				// The plug-in writes other objects' public members; this stub throws for them
				// instead.
				default: throw new NotSupportedException("SimpleJson cannot write " + value.GetType());
			}
		}
	}
}
