/*
 * Converts string-keyed dictionaries and lists of ints, floats and strings to and from a
 * length-prefixed binary layout. Writers build a List<byte> and put a 4-byte BitConverter int
 * before every count and every string or blob. Readers walk a shared array through the ref index
 * bi, which each Read call checks with CheckRange and then moves past what it consumed, so reads
 * must come in the same order as the writes. Typed dictionaries first turn each value into a byte
 * blob and then reuse the byte[] dictionary writer.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;


public static class ByteConversions
{
	/// <summary>
	/// Reads the layout that GetBytes(Dictionary&lt;string, byte[]&gt;) writes and leaves bi just
	/// past the last entry. A zero or negative count gives an empty dictionary. A repeated name
	/// makes Dictionary.Add throw, and any length that runs past the end of the array throws from
	/// CheckRange.
	/// </summary>
	public static Dictionary<string, byte[]> GetDictionary(byte[] bytes, ref int bi)
	{
		Dictionary<string, byte[]> dict = new Dictionary<string, byte[]>();
		int count = ReadInt(bytes, ref bi);
		for (int i = 0; i < count; i++)
		{
			int nameLen = ReadInt(bytes, ref bi); 
			string name = ReadString(bytes, ref bi, nameLen);
			
			int len = ReadInt(bytes, ref bi);
			// Checked before allocating, so a corrupt length fails here instead of creating an
			// oversized array or reading past the end.
			CheckRange(bytes, bi, len);
			byte[] data = new byte[len];
			for (int j = 0; j < len; j++)
				data[j] = bytes[bi + j];
			bi += len;

			dict.Add(name, data);
		}

		return dict;
	}
	
	/// <summary>
	/// Example: {"a": [1, 2]} becomes 15 bytes: count 1 (4 bytes), name length 1 (4), 'a' (1),
	/// value length 2 (4) and the two value bytes.
	/// </summary>
	public static byte[] GetBytes(Dictionary<string, byte[]> dict)
	{
		List<byte> bytes = new List<byte>();
		bytes.AddRange(BitConverter.GetBytes(dict.Count));
		foreach (var kpv in dict)
		{
			byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(kpv.Key);
			bytes.AddRange(BitConverter.GetBytes(nameBytes.Length));
			bytes.AddRange(nameBytes);
			bytes.AddRange(BitConverter.GetBytes(kpv.Value.Length));
			bytes.AddRange(kpv.Value);
		}

		return bytes.ToArray();
	}

	private static void CheckRange(byte[] bytes, int bi, int len)
	{
		// Comparing len with bytes.Length - bi rather than bi + len keeps the test from
		// overflowing. Example: a 10-byte array with bi 8 and len 4 throws, since 4 > 2.
		if (len < 0 || bi < 0 || bi > bytes.Length || len > bytes.Length - bi)
			throw new ArgumentOutOfRangeException("len");
	}

	public static int ReadInt(byte[] bytes, ref int bi)
	{
		CheckRange(bytes, bi, 4);
		// Assembles the int lowest byte first, so bytes 01 00 00 00 give 1.
		int v = bytes[bi] | (bytes[bi + 1] << 8) | (bytes[bi + 2] << 16) | (bytes[bi + 3] << 24);
		bi += 4;
		return v;
	}

	public static float ReadFloat(byte[] bytes, ref int bi)
	{
		CheckRange(bytes, bi, 4);
		float v = System.BitConverter.ToSingle(bytes, bi);
		bi += 4;
		return v;
	}

	public static string ReadString(byte[] bytes, ref int bi, int len)
	{
		CheckRange(bytes, bi, len);
		string s = System.Text.Encoding.UTF8.GetString(bytes, bi, len);
		bi += len;
		return s;
	}

	public static byte[] GetBytes(Dictionary<string, int> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, System.BitConverter.GetBytes(kvp.Value));
		}

		return GetBytes(byteDict);
	}

	public static byte[] GetBytes(Dictionary<string, float> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, System.BitConverter.GetBytes(kvp.Value));
		}

		return GetBytes(byteDict);
	}

	public static byte[] GetBytes(Dictionary<string, string> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, System.Text.Encoding.UTF8.GetBytes(kvp.Value));
		}
		
		return GetBytes(byteDict);
	}


	/// <summary>
	/// Each value blob is itself a count-prefixed list, so after GetDictionary it can be read with
	/// GetIntListFromBytes starting at index 0.
	/// </summary>
	public static byte[] GetBytes(Dictionary<string, List<int>> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, GetBytes(kvp.Value));
		}
		
		return GetBytes(byteDict);
	}

	public static byte[] GetBytes(Dictionary<string, List<float>> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, GetBytes(kvp.Value));
		}
		
		return GetBytes(byteDict);
	}

	public static byte[] GetBytes(Dictionary<string, List<string>> dict)
	{
		Dictionary<string, byte[]> byteDict = new Dictionary<string, byte[]>();
		foreach (var kvp in dict)
		{
			byteDict.Add(kvp.Key, GetBytes(kvp.Value));
		}
		
		return GetBytes(byteDict);
	}

	public static byte[] GetBytes(List<int> list)
	{
		List<byte> bytes = new List<byte>();
		bytes.AddRange(BitConverter.GetBytes(list.Count));
		foreach (int v in list) 
		{
			bytes.AddRange(BitConverter.GetBytes(v));
		}
		
		return bytes.ToArray();
	}

	public static byte[] GetBytes(List<float> list)
	{
		List<byte> bytes = new List<byte>();
		bytes.AddRange(BitConverter.GetBytes(list.Count));
		foreach (float v in list) 
		{
			bytes.AddRange(BitConverter.GetBytes(v));
		}
		
		return bytes.ToArray();
	}

	/// <summary>
	/// Each string has its own prefix, counted in UTF-8 bytes rather than characters, which
	/// GetStringListFromBytes passes to ReadString.
	/// </summary>
	public static byte[] GetBytes(List<string> list)
	{
		List<byte> bytes = new List<byte>();
		bytes.AddRange(BitConverter.GetBytes(list.Count));
		foreach (string v in list) 
		{
			byte[] stringbytes = System.Text.Encoding.UTF8.GetBytes(v);
			bytes.AddRange(BitConverter.GetBytes(stringbytes.Length));
			bytes.AddRange(stringbytes);
		}
		
		return bytes.ToArray();
	}

	public static List<int> GetIntListFromBytes(byte[] bytes, ref int bi)
	{
		List<int> list = new List<int>();
		int count = ReadInt(bytes, ref bi);
		for (int i = 0; i < count; i++)
		{
			int val = ReadInt(bytes, ref bi);
			list.Add (val);
		}

		return list;
	}

	public static List<float> GetFloatListFromBytes(byte[] bytes, ref int bi)
	{
		List<float> list = new List<float>();
		int count = ReadInt(bytes, ref bi);
		for (int i = 0; i < count; i++)
		{
			float val = ReadFloat(bytes, ref bi);
			list.Add (val);
		}
		
		return list;
	}

	public static List<string> GetStringListFromBytes(byte[] bytes, ref int bi)
	{
		List<string> list = new List<string>();
		int count = ReadInt(bytes, ref bi);
		for (int i = 0; i < count; i++)
		{
			int strLen = ReadInt(bytes, ref bi); 
			string val = ReadString(bytes, ref bi, strLen);
			list.Add (val);
		}
		
		return list;
	}
}
