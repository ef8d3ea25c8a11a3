using System.Text.Json;

namespace Obnerio.Companion.Core;

public static class Files
{
    /// <summary>Web defaults: camelCase names, read case-insensitively.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <exception cref="InvalidDataException">The file is larger than limit.</exception>
    public static byte[] ReadBounded(string path, int limit)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // One byte past the limit is enough to tell a file that is too large, whatever its length says.
        var buffer = new byte[limit + 1];
        var count = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (count > limit) throw new InvalidDataException($"{Path.GetFileName(path)} is too large to read.");
        return buffer[..count];
    }

    /// <summary>Writes beside path first, so a reader never sees a half-written document.</summary>
    public static void AtomicJson(string path, object value)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Files.Json));
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    /// <exception cref="IOException">path is a symbolic link or another reparse point.</exception>
    public static void RejectLinks(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException($"{Path.GetFileName(path)} is a link, which Obnerio does not follow.");
    }
}
