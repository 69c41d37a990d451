using System;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Text to GZip to Base64 and back, for values kept in text files.
/// </summary>
public static class Compressor {
    public static string Zip(string text) {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress)) {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            gzip.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>
    /// Returns "" for text that is not something Zip made.
    /// </summary>
    public static string Unzip(string zipped) {
        try {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        } catch (Exception) {
            return "";
        }
    }
}
