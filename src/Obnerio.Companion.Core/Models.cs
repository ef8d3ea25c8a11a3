/*
 * Defines small records and enums that carry companion settings and check what native helpers hand
 * back. CompatibilityReport builds the helper's command-line arguments, then validates the
 * helper's JSON reply and keeps an indented copy of it. ConnectionInfo reads a size-bounded
 * pairing file and rejects bad hosts, ports, codes or USB fields. CompanionPaths derives
 * executable and data locations from its two root directories. StartOptions and the enums describe
 * how a session starts.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obnerio.Companion.Core;

public sealed record CompatibilityReport(
    string Json, bool IdentityAvailable, string? Version)
{
    /// <summary>
    /// Plugin must be non-blank. Resources may be null, which omits the flag, but it may not be
    /// blank. For example, plugin "P" alone yields two arguments, and adding resources "R" yields
    /// four ending in "--resources", "R".
    /// </summary>
    public static IReadOnlyList<string> Arguments(
        string plugin, string? resources = null)
    {
        if (string.IsNullOrWhiteSpace(plugin)) throw new InvalidOperationException(
            "Choose the installed Helix Stadium Native plug-in first.");
        if (resources is not null && string.IsNullOrWhiteSpace(resources)) throw new InvalidOperationException(
            "Native’s installed model content path is invalid.");
        return resources is null
            ? ["--desktop-compatibility-report", plugin]
            : ["--desktop-compatibility-report", plugin, "--resources", resources];
    }
    public static CompatibilityReport Parse(HelperResult result)
    {
        // The size limit counts UTF-8 bytes, not characters, so multibyte text reaches the 16 KiB
        // cap sooner.
        if (result.ExitCode != 0 || Encoding.UTF8.GetByteCount(result.Output) > 16 * 1024)
            throw new InvalidDataException("The compatibility report could not be read. No report was saved.");
        try
        {
            using var document = JsonDocument.Parse(result.Output);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException for a missing key, and GetInt32 or GetString
            // throw InvalidOperationException on the wrong JSON kind. Both are rewrapped below.
            // The InvalidDataException thrown here is not in that filter, so its specific message
            // reaches the caller unchanged.
            if (root.ValueKind != JsonValueKind.Object ||
                root.GetProperty("protocol").GetInt32() != 1 ||
                root.GetProperty("platform").GetString() != "windows" ||
                root.GetProperty("verified").ValueKind != JsonValueKind.False ||
                root.GetProperty("readOnly").ValueKind != JsonValueKind.True ||
                root.GetProperty("identityAvailable").ValueKind is not
                    (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException(
                    "The report does not match this Windows preview. Native controls remain unverified.");
            // Version is optional. It is kept only when it is a string of at most 256 characters.
            // Any other value becomes null instead of an error.
            string? version = root.TryGetProperty("version", out var item)
                && item.ValueKind == JsonValueKind.String
                && item.GetString() is { Length: <= 256 } value ? value : null;
            // The saved JSON is re-serialized from the parsed root, so it is indented output
            // rather than the helper's raw text.
            return new(JsonSerializer.Serialize(root, new JsonSerializerOptions
                { WriteIndented = true }),
                root.GetProperty("identityAvailable").GetBoolean(), version);
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException
                or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException(
                "The compatibility report was incomplete or unreadable. No report was saved.",
                exception);
        }
    }
}

public sealed record ConnectionInfo(string Host, int Port, string PairingCode,
    string InstanceId, int Pid, bool UsbAvailable = false, string? UsbKind = null)
{
    /// <summary>Reads the temporary pairing document created by native Engine.</summary>
    /// <exception cref="InvalidDataException">The file has an invalid shape or value.</exception>
    public static ConnectionInfo Read(string file) => Parse(Files.ReadBounded(file, 16 * 1024));

    internal static ConnectionInfo Parse(byte[] data)
    {
        // A document containing only JSON null deserializes to null and is reported as missing.
        var value = JsonSerializer.Deserialize<ConnectionInfo>(data, Files.Json)
            ?? throw new InvalidDataException("Missing connection details.");
        // Port must be 1 through 65535 and Pid must be above 1. The pairing code must be exactly
        // six ASCII digits, and a null code is tested as empty so it fails.
        if (string.IsNullOrWhiteSpace(value.Host) || value.Host.Length > 253 ||
            value.Host.Any(char.IsControl) ||
            value.Port is < 1 or > 65535 || value.Pid <= 1 ||
            string.IsNullOrWhiteSpace(value.InstanceId) ||
            !Regex.IsMatch(value.PairingCode ?? "", "^[0-9]{6}$"))
            throw new InvalidDataException("Invalid connection details.");
        if (value.UsbAvailable && (value.Host != "127.0.0.1" ||
            value.UsbKind is not ("ios" or "android")) || !value.UsbAvailable && value.UsbKind is not null)
            throw new InvalidDataException("Invalid USB connection details.");
        return value;
    }
}

/// <summary>Fixed directories owned by one installation of the application.</summary>
/// <remarks>Callers never supply arbitrary library or run paths, removing a traversal-input class.</remarks>
public sealed record CompanionPaths(string Install, string Data)
{
    public string Backend => Path.Combine(Install, "Backend",
        "ObnerioBackend.exe");
    public string Engine => Path.Combine(Install, "Engine", "native_host.exe");
    public string Wrapper => Path.Combine(Install, "DAW Plug-in",
        "Obnerio Native Research.vst3");
    public string Library => Path.Combine(Data, "Native Presets");
    public string Identity => Path.Combine(Data, "Network Identity");
    public string Runs => Path.Combine(Data, "Companion", "Runs");
    /// <summary>
    /// Unlike the other paths, this one comes from the per-user local application data folder
    /// rather than Install or Data.
    /// </summary>
    public string WrapperInstances => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Obnerio", "NativeWrapper");
}

/// <summary>
/// Only Workflow is required. Plugin may be null, and the remaining options default to Wi-Fi with
/// no USB details.
/// </summary>
public sealed record StartOptions(Workflow Workflow, string? Plugin,
    string? WrapperDirectory = null, string? AdvertiseAddress = null, string? Resources = null,
    ConnectionMethod Method = ConnectionMethod.Wifi, UsbKind? UsbKind = null,
    string? UsbDeviceId = null, int? UsbLocalPort = null);

public enum Workflow { Standalone, Daw }

public enum ConnectionMethod { Wifi, Usb }

public enum UsbKind { AppleMobileDevice, AndroidAdb }
