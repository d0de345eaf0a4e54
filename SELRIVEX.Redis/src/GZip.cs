/*
 * Compresses a string's UTF-8 bytes into gzip bytes and turns them back into a string, copying
 * between streams through a 4096-byte buffer.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SELRIVEX.Redis
{
	public class GZip
	{
		public static byte[] Zip(string str)
		{
			using (var outStream = new MemoryStream())
				using (var inStream = new MemoryStream(Encoding.UTF8.GetBytes(str)))
				{
					// Disposing the GZipStream before outStream.ToArray writes its final block and
					// gzip footer; reading the array any earlier would give incomplete output.
					using (var zipStream = new GZipStream(outStream, CompressionMode.Compress))
					CopyTo(inStream, zipStream);

					return outStream.ToArray();
				}

		}

		public static string Unzip(byte[] bytes)
		{
			using (var inStream = new MemoryStream(bytes))
				using(var outStream = new MemoryStream())
				{
					using (var zipStream = new GZipStream(inStream, CompressionMode.Decompress))
							CopyTo(zipStream, outStream);

					return Encoding.UTF8.GetString(outStream.ToArray());
				}
		}

		public static void CopyTo(Stream src, Stream dest)
		{
			byte[] bytes = new byte[4096];

			int cnt;

			while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
			{
				dest.Write(bytes, 0, cnt);
			}
		}

	}//GZip
}
