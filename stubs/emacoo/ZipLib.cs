// Stand-in for the outside emacoo.ZipLib: text compressed with GZip (UTF-8) and carried as Base64.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace emacoo
{
	public static class ZipLib
	{
		public static string GetCompressedString(string text)
		{
			MemoryStream output = new MemoryStream();
			using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				zip.Write(bytes, 0, bytes.Length);
			}
			return Convert.ToBase64String(output.ToArray());
		}

		public static string GetDecompressedString(string compressed)
		{
			using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(compressed)), CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
				return reader.ReadToEnd();
		}
	}
}
