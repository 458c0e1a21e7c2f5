using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;

namespace ValraRel
{
    public static class DirectoryUtils
    {

        public class NamedIdentityReference
        {
            public IdentityReference IdRef { get; set; } = null;
            public string NTName { get; set; } = null;

            public NamedIdentityReference(IdentityReference idref)
            {
                this.IdRef = idref;
                // Translate throws IdentityNotMappedException for a SID with no account, such as
                // an orphaned ACL entry.
                IdentityReference ntName = idref.Translate(typeof(NTAccount));
                this.NTName = ntName.Value;
            }

            public override string ToString()
            {
                return this.NTName;
            }
        }

        public static bool HasPermission(DirectoryInfo directory, FileSystemRights rights)
        {
            bool hasPermission = false;
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            NamedIdentityReference userName = new NamedIdentityReference(user.Owner);
            List<NamedIdentityReference> groupNames = new List<NamedIdentityReference>();
            foreach (var group in user.Groups)
            {
                var grpName = new NamedIdentityReference(group);
                groupNames.Add(grpName);
            }


            foreach (FileSystemAccessRule r in directory.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var name = new NamedIdentityReference(r.IdentityReference);

                // IdentityReference == compares values, so SIDs match directly; the NT name is a
                // second chance.
                bool isUser = name.IdRef == userName.IdRef || name.NTName == userName.NTName;

                bool isGroup = false;
                foreach (var groupName in groupNames)
                {
                    if (name.IdRef == groupName.IdRef || name.NTName == groupName.NTName)
                    {
                        isGroup = true;
                        break;
                    }
                }

                if (isUser || isGroup)
                {
                    // Only Allow rules grant the rights.
                    hasPermission = r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & rights).HasFlag(rights);
                    if (hasPermission)
                    {
                        break;
                    }
                }
            }
            return hasPermission;
        }

        public static bool HasPermission(string pathname, FileSystemRights rights)
        {
            DirectoryInfo directory = new DirectoryInfo(pathname);
            bool hasPermission = DirectoryUtils.HasPermission(directory, rights);
            return hasPermission;
        }
    }
}
