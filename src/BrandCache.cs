using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorlaLor.Companion.Net;

/// <summary>Partner icons, fetched once and kept on this PC so the desk wears the mark at once next launch.</summary>
internal static class BrandCache
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "brand");

    /// <summary>
    /// The icon at the URL as an image, from the disk copy when there is one. Null when the URL,
    /// the download or the bytes give no usable image; the caller then keeps the stock mark.
    /// </summary>
    public static async Task<Image?> LoadAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // One file per URL: a partner with a new icon serves it at a new address.
        string name;
        using (var sha = SHA256.Create()) name = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))) + ".img";
        var path = Path.Combine(Dir, name);
        try
        {
            if (File.Exists(path) && Decode(File.ReadAllBytes(path)) is { } cached) return cached;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        byte[]? bytes = await TzApi.DownloadIconAsync(uri);
        if (bytes is null || Decode(bytes) is not { } image) return null;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return image;
    }

    /// <summary>A bitmap that owns its pixels, or null when the bytes are no image GDI+ reads.</summary>
    private static Image? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            using var raw = Image.FromStream(stream);
            return new Bitmap(raw);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
