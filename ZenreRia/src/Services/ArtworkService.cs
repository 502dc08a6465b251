/*
 * Reads the first embedded picture from an audio file's tags with TagLib. Returns null when there
 * is no picture, its data is empty, or reading fails.
 */
namespace ZenreRia.Services;

public static class ArtworkService
{
    public static byte[]? ReadArtwork(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path, TagLib.ReadStyle.Average);
            var picture = file.Tag.Pictures?.FirstOrDefault();
            if (picture is null)
            {
                return null;
            }

            var data = picture.Data.Data;
            return data is { Length: > 0 } ? data : null;
        }
        catch
        {
            return null;
        }
    }
}
