using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnerio.Companion.Wpf;

public static class WindowsFiles
{
    /// <summary>
    /// Creates path and its parents, then makes path private to this Windows account: owned by
    /// this user, no inherited rules, and full control for this user and LocalSystem only, as
    /// InsertDiscovery checks.
    /// </summary>
    public static void PrivateDirectory(string path)
    {
        using var account = WindowsIdentity.GetCurrent();
        var user = account.User ?? throw new IOException("Windows could not identify this account.");
        var security = new DirectorySecurity();
        security.SetOwner(user);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var identity in new[] { user, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        var directory = Directory.CreateDirectory(path);
        directory.SetAccessControl(security);
    }
}
