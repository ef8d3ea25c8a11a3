/*
 * Lists the running plug-in inserts that published an instance.json under a per-account root
 * directory, and blocks updates while any of them is live. Each insert directory and its
 * instance.json must pass VerifyPrivate before they are read. A recorded pid counts only when that
 * process's start time, written as a UTC file time in decimal, equals the recorded
 * processCreationTime, so a process that later got the same pid does not match. Find skips any
 * entry that fails. RequireNoLiveInsert throws if any live entry remains, or if the installed
 * wrapper binary cannot be opened exclusively.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Obnerio.Companion.Core;

/// <summary>
/// Pid and CreatedAt together identify one process instance, and Label is the text that Find
/// builds.
/// </summary>
public sealed record Insert(string Label, string Directory, int Pid, string CreatedAt)
{
    // The window lists inserts without a DisplayMemberPath.
    public override string ToString() => Label;
}

public static class InsertDiscovery
{
    /// <summary>
    /// Returns an empty list on non-Windows or when root is absent. A root that fails VerifyPrivate
    /// throws, because that check sits outside the per-entry try. A failure in a single entry only
    /// drops that entry.
    /// </summary>
    public static IReadOnlyList<Insert> Find(string root)
    {
        var inserts = new List<Insert>();
        if (!OperatingSystem.IsWindows() || !Directory.Exists(root)) return inserts;
        VerifyPrivate(root, true);
        // Counts inserts per displayed host label, ignoring case, so each label is numbered from 1
        // in enumeration order.
        var daws = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // At most 128 subdirectories are examined, and any further ones are silently ignored.
        foreach (var directory in Directory.EnumerateDirectories(root).Take(128))
        {
            try
            {
                VerifyPrivate(directory, true);
                var instancePath = Path.Combine(directory, "instance.json");
                VerifyPrivate(instancePath, false);
                // Reads at most 32768 bytes of the file before parsing it.
                using var document = JsonDocument.Parse(Files.ReadBounded(instancePath, 32768));
                var value = document.RootElement;
                if (value.GetProperty("protocol").GetInt32() != 1 ||
                    value.GetProperty("platform").GetString() != "windows" ||
                    value.GetProperty("architecture").GetString() != "x86_64") continue;
                var pid = value.GetProperty("pid").GetInt32();
                if (pid <= 1) continue;
                var createdAt = value.GetProperty("processCreationTime").GetString();
                var expectedExecutable = value.GetProperty("hostExecutable").GetString();
                // NumberStyles.None accepts only plain decimal digits, so a sign, spaces or
                // separators cause the entry to be skipped.
                if (!long.TryParse(createdAt, NumberStyles.None, CultureInfo.InvariantCulture, out var creationTime) || creationTime <= 0 ||
                    string.IsNullOrWhiteSpace(expectedExecutable) || !Path.IsPathFullyQualified(expectedExecutable)) continue;
                using var process = Process.GetProcessById(pid);
                // The recorded time must equal the process start, converted to a UTC file time and
                // formatted invariantly, as exact text.
                if (process.HasExited || createdAt != process.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(CultureInfo.InvariantCulture)) continue;
                var executable = process.MainModule?.FileName;
                // HasExited is checked again after the module path is read, because the process
                // can end in between.
                if (string.IsNullOrWhiteSpace(executable) ||
                    !string.Equals(Path.GetFullPath(expectedExecutable), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) ||
                    process.HasExited) continue;
                var processName = process.ProcessName;
                var fileDescription = FileVersionInfo.GetVersionInfo(executable).FileDescription;
                // A version description is used only if it is non-blank, at most 80 characters and
                // free of control characters; otherwise the process name is used. Example:
                // description "Studio" with process name "studio64" gives "Studio (studio64)", and
                // a second such host becomes "Studio (studio64) · Insert 2".
                var displayed = !string.IsNullOrWhiteSpace(fileDescription) && fileDescription.Length <= 80 && !fileDescription.Any(char.IsControl)
                    ? fileDescription.Trim() : processName;
                if (!string.Equals(displayed, processName, StringComparison.OrdinalIgnoreCase)) displayed += $" ({processName})";
                daws.TryGetValue(displayed, out var number);
                daws[displayed] = ++number;
                inserts.Add(new(
                    displayed + " · Insert " + number,
                    directory,
                    pid,
                    createdAt));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception
                or KeyNotFoundException or System.Security.SecurityException)
            {
            }
        }
        return inserts;
    }

    /// <summary>
    /// Throws IOException when an update must wait: there are more than 128 insert directories, an
    /// insert is live, or the installed binary is held open by another handle. Entries that cannot
    /// be read or verified count as not live.
    /// </summary>
    public static void RequireNoLiveInsert(string root, string installedWrapperBinary)
    {
        if (OperatingSystem.IsWindows() && Directory.Exists(root))
        {
            VerifyPrivate(root, true);
            // Taking 129 detects more than 128 entries without enumerating the whole directory.
            var children = Directory.EnumerateDirectories(root).Take(129).ToArray();
            if (children.Length > 128) throw new IOException(
                "Too many Obnerio inserts were found. Close your DAWs before updating the plug-in.");
            foreach (var directory in children)
            {
                var live = false;
                try
                {
                    VerifyPrivate(directory, true);
                    var instancePath = Path.Combine(directory, "instance.json");
                    VerifyPrivate(instancePath, false);
                    using var document = JsonDocument.Parse(Files.ReadBounded(instancePath, 32768));
                    var value = document.RootElement;
                    if (value.GetProperty("protocol").GetInt32() != 1 ||
                        value.GetProperty("platform").GetString() != "windows") continue;
                    using var process = Process.GetProcessById(value.GetProperty("pid").GetInt32());
                    var createdAt = value.GetProperty("processCreationTime").GetString();
                    // Liveness needs only protocol, platform, pid and a matching creation time.
                    // Architecture and executable path are not compared here.
                    live = !process.HasExited && createdAt ==
                        process.StartTime.ToUniversalTime().ToFileTimeUtc()
                            .ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                    or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception
                    or KeyNotFoundException or System.Security.SecurityException)
                {
                }
                if (live)
                {
                    throw new IOException(
                        "Close every DAW using a Obnerio insert before updating its plug-in. No DAW will be closed automatically.");
                }
            }
        }
        // This check also runs on non-Windows systems and when root is absent. A missing binary
        // means there is nothing to lock.
        if (!File.Exists(installedWrapperBinary)) return;
        Files.RejectLinks(installedWrapperBinary);
        try
        {
            // FileShare.None fails with IOException while any other handle has the file open,
            // which is how an in-use plug-in is detected. The stream is closed at once.
            using var _ = new FileStream(installedWrapperBinary, FileMode.Open,
                FileAccess.Read, FileShare.None);
        }
        catch (IOException error)
        {
            throw new IOException(
                "The installed Obnerio plug-in is in use. Close its DAW before updating.", error);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void VerifyPrivate(string path, bool directory)
    {
        Files.RejectLinks(path);
        using var account = WindowsIdentity.GetCurrent();
        var user = account.User ?? throw new IOException("Windows could not identify this account.");
        var local = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        FileSystemSecurity security = directory
            ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            : new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        if (!user.Equals(security.GetOwner(typeof(SecurityIdentifier))) || !security.AreAccessRulesProtected)
            throw new IOException("The Obnerio insert is not private to this Windows account.");
        // Rights from all of the user's rules are combined, and together they must include every
        // FullControl bit, so separate grants that add up to full control pass.
        var granted = (FileSystemRights)0;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow ||
                (!user.Equals(rule.IdentityReference) && !local.Equals(rule.IdentityReference)))
                throw new IOException("The Obnerio insert has unexpected Windows permissions.");
            if (user.Equals(rule.IdentityReference)) granted |= rule.FileSystemRights;
        }
        if ((granted & FileSystemRights.FullControl) != FileSystemRights.FullControl)
            throw new IOException(
                "The Obnerio insert is not owned with full access by this Windows account.");
    }
}
