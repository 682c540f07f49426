using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Small shared helpers: time and text formatting, hashing, gzip and the race clock.
/// </summary>
public static class Utils
{
    const string RandomChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static long Timestamp()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static string MD5(string text)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    public static string GetRandomString(int length)
    {
        var builder = new StringBuilder(length);
        for (int i = 0; i < length; i++)
            builder.Append(RandomChars[UnityEngine.Random.Range(0, RandomChars.Length)]);
        return builder.ToString();
    }

    public static byte[] CompressGzip(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static byte[] DeCompressGzip(byte[] data)
    {
        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    /// <summary>
    /// A race time as m:ss.ff, a countdown of an hour or more as h:mm:ss; no time at all as -:--.--.
    /// </summary>
    public static string HumanTime(float seconds)
    {
        if (float.IsInfinity(seconds) || float.IsNaN(seconds))
            return "-:--.--";
        TimeSpan span = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
        if (span.TotalHours >= 1)
            return string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
        return string.Format("{0}:{1:00}.{2:00}", span.Minutes, span.Seconds, span.Milliseconds / 10);
    }

    public static string PositionSuffix(int position)
    {
        if (position % 100 >= 11 && position % 100 <= 13)
            return "th";
        switch (position % 10)
        {
            case 1: return "st";
            case 2: return "nd";
            case 3: return "rd";
            default: return "th";
        }
    }

    /// <summary>
    /// Lerps from a toward b the short way round the 0..1 loop, so crossing 1 → 0 doesn't sweep back.
    /// </summary>
    public static float LerpAround01(float a, float b, float t)
    {
        float diff = b - a;
        if (diff > 0.5f) diff -= 1f;
        else if (diff < -0.5f) diff += 1f;
        return Mathf.Repeat(a + diff * Mathf.Clamp01(t), 1f);
    }

    public static void ShortToBytes(short value, out byte byte1, out byte byte2)
    {
        byte1 = (byte)(value >> 8);
        byte2 = (byte)value;
    }

    public static short BytesToShort(byte[] bytes, ref int offset)
    {
        short value = (short)((bytes[offset] << 8) | bytes[offset + 1]);
        offset += 2;
        return value;
    }

    /// <summary>
    /// The race clock: the room's shared network time when in a room, else the local game time.
    /// </summary>
    public static float Time()
    {
        return PhotonNetwork.inRoom ? (float)PhotonNetwork.time : UnityEngine.Time.time;
    }
}
