using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Platform
{
    // Replaces the inherited access on the installation folder with a fixed set of rules.
    // SYSTEM and the administrators keep full control. Users and all application packages
    // get read and execute only. Every rule inherits to files and subfolders.
    public static class InstallFolderProtection
    {
        /// <summary>
        /// Container and object inheritance together make each rule apply to the folder, its
        /// subfolders and its files; PropagationFlags.None keeps the rule on the folder itself too.
        /// </summary>
        private const InheritanceFlags ToFilesAndFolders = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        private static readonly (SecurityIdentifier Sid, FileSystemRights Rights)[] Grants =
        {
            (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl),
            (new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl),
            (new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute),

            // ALL APPLICATION PACKAGES
            (new SecurityIdentifier("S-1-15-2-1"), FileSystemRights.ReadAndExecute),
        };

        public static void Protect(string folder)
        {
            DirectoryInfo directory = new DirectoryInfo(folder);
            // Only the Access section is read and written back, so owner and audit settings are
            // left as they are.
            DirectorySecurity security = directory.GetAccessControl(AccessControlSections.Access);

            // Drop the inherited rules.
            security.SetAccessRuleProtection(true, false);

            foreach ((SecurityIdentifier sid, FileSystemRights rights) in Grants)
            {
                // SetAccessRule replaces any existing allow rule for the same SID, so an earlier
                // broader grant for that SID does not survive next to the new one.
                security.SetAccessRule(new FileSystemAccessRule(sid, rights, ToFilesAndFolders, PropagationFlags.None, AccessControlType.Allow));
            }

            // Nothing is applied until this call; if it throws, the folder keeps its previous
            // access.
            directory.SetAccessControl(security);
        }
    }
}
