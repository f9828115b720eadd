using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// Applies the install folder's permissions. SYSTEM and the Administrators group keep full control.
/// Users and all application packages (S-1-15-2-1) get read &amp; execute. Inherited rules are removed,
/// and the explicit rules apply to the folder, its subfolders and its files.
/// </summary>
public static class InstallFolderProtection
{
  /// <summary>
  /// These four grants are the only rules Protect writes. Explicit rules for other SIDs already on
  /// the folder are read back in and kept.
  /// </summary>
  private static readonly (SecurityIdentifier Sid, FileSystemRights Rights)[] Grants =
  [
    (new(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl),
    (new(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl),
    (new(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute),
    (new("S-1-15-2-1"), FileSystemRights.ReadAndExecute), // ALL APPLICATION PACKAGES
  ];
  private const InheritanceFlags ToFilesAndFolders = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

  public static void Protect(string folder)
  {
    var directory = new DirectoryInfo(folder);
    // Only the DACL is read, so writing it back leaves the owner untouched.
    var security = directory.GetAccessControl(AccessControlSections.Access);
    // Inherited rules are dropped without being copied as explicit ones, so the parent folder's
    // rules stop applying here.
    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
    foreach (var (sid, rights) in Grants)
    {
      // SetAccessRule replaces an existing allow rule for the same SID, so running Protect again
      // gives the same result.
      security.SetAccessRule(new FileSystemAccessRule(sid, rights, ToFilesAndFolders, PropagationFlags.None, AccessControlType.Allow));
    }
    directory.SetAccessControl(security);
  }

  /// <summary>
  /// Sets the owner of the installation folder and of the folders and files directly in it, skipping
  /// reparse points. The Administrators group is used as the owner.
  /// </summary>
  public static void SetOwner(string folder)
  {
    SetOwner(folder, new(WellKnownSidType.BuiltinAdministratorsSid, null));
  }

  internal static void SetOwner(string folder, SecurityIdentifier owner)
  {
    var directory = new DirectoryInfo(folder);
    SetOwner(directory, owner);
    // Only direct children are changed; deeper entries keep their owner.
    foreach (var entry in directory.EnumerateFileSystemInfos())
    {
      // Reparse points are skipped so the owner change doesn't land on a link's target.
      if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
      {
        SetOwner(entry, owner);
      }
    }
  }

  private static void SetOwner(FileSystemInfo entry, SecurityIdentifier owner)
  {
    if (entry is DirectoryInfo directory)
    {
      // A fresh security object with only the owner set writes just the owner, so the rules set by
      // Protect stay in place.
      var security = new DirectorySecurity();
      security.SetOwner(owner);
      directory.SetAccessControl(security);
    }
    else
    {
      var security = new FileSecurity();
      security.SetOwner(owner);
      ((FileInfo)entry).SetAccessControl(security);
    }
  }
}
