// Stand-in for the CLZF2 compression helper, handed on to System.IO.Compression's Deflate (plain; not the original codec).
using System.IO;
using System.IO.Compression;

public static class CLZF2 {
	public static byte[] Compress(byte[] input) {
		var ms = new MemoryStream();
		using (var z = new DeflateStream(ms, CompressionLevel.Optimal)) z.Write(input, 0, input.Length);
		return ms.ToArray();
	}

	public static byte[] Decompress(byte[] input) {
		var ms = new MemoryStream();
		using (var z = new DeflateStream(new MemoryStream(input), CompressionMode.Decompress)) z.CopyTo(ms);
		return ms.ToArray();
	}
}
