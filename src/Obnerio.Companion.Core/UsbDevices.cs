/*
 * Turns JSON device lists for USB-attached phones and tablets into labeled records, and finds a
 * free loopback TCP port. Parse rejects the whole list at the first bad entry instead of skipping
 * it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Obnerio.Companion.Core;

public sealed record UsbDevice(UsbKind Kind, string Id, string Name)
{
    /// <summary>
    /// Any kind other than AppleMobileDevice is labeled Android.
    /// </summary>
    public string Label => Name + " · " + (Kind == UsbKind.AppleMobileDevice ? "iPhone/iPad" : "Android");
    public override string ToString() => Label;
}

public static class UsbDevices
{
    /// <summary>
    /// Accepts a JSON array of at most 32 objects, each with a string id and name. An id has 1 to
    /// 80 characters of ASCII letters, digits and hyphens, plus dots and underscores for
    /// AndroidAdb, and must be unique by ordinal comparison. A name has at most 120 characters, no
    /// control characters, and is stored trimmed.
    /// </summary>
    public static IReadOnlyList<UsbDevice> Parse(string output, UsbKind kind)
    {
        using var document = JsonDocument.Parse(output);
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() > 32)
            throw new InvalidDataException("The USB device list is invalid.");
        var devices = new List<UsbDevice>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("id", out var idValue) ||
                !item.TryGetProperty("name", out var nameValue) ||
                idValue.ValueKind != JsonValueKind.String ||
                nameValue.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("The USB device list is invalid.");
            var id = idValue.GetString();
            var name = nameValue.GetString();
            if (string.IsNullOrWhiteSpace(id) || id.Length > 80 || !id.All(c =>
                    char.IsAsciiLetterOrDigit(c) || c == '-' ||
                    (kind == UsbKind.AndroidAdb && (c == '.' || c == '_'))) ||
                string.IsNullOrWhiteSpace(name) || name.Length > 120 ||
                name.Any(char.IsControl) || !ids.Add(id))
                throw new InvalidDataException("The USB device list is invalid.");
            devices.Add(new(kind, id, name.Trim()));
        }
        return devices;
    }

    public static int FreeLoopbackPort()
    {
        // Port 0 lets the system assign an unused port. The listener is stopped before returning,
        // so the caller gets a port number with nothing bound to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally { listener.Stop(); }
    }
}
