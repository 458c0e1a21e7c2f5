/*
 * Decides whether the current Windows user may use given rights on a directory by matching the
 * directory's access rules against the user's own identity and group identities.
 * NamedIdentityReference pairs each SID with its account name, or with the SID string when no
 * account maps, and the check compares both forms. Rules are walked in the order GetAccessRules
 * returns them; the first matching Deny or fully covering Allow decides, and with no such rule the
 * answer is false.
 */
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
                // A SID with no account, such as an orphaned ACL entry, keeps its SID string as
                // its name.
                try
                {
                    IdentityReference ntName = idref.Translate(typeof(NTAccount));
                    this.NTName = ntName.Value;
                }
                catch (IdentityNotMappedException)
                {
                    this.NTName = idref.Value;
                }
            }

            public override string ToString()
            {
                return this.NTName;
            }
        }

        public static bool HasPermission(DirectoryInfo directory, FileSystemRights rights)
        {
            bool hasPermission = false;
            // The user's and groups' names are resolved once, before the token is disposed.
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            NamedIdentityReference userName = new NamedIdentityReference(user.User);
            List<NamedIdentityReference> groupNames = new List<NamedIdentityReference>();
            foreach (var group in user.Groups)
            {
                var grpName = new NamedIdentityReference(group);
                groupNames.Add(grpName);
            }
            user.Dispose();


            // Explicit and inherited rules are both included, with identities given as SIDs; each
            // is named so it can be compared with the user and group names.
            foreach (FileSystemAccessRule r in directory.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var name = new NamedIdentityReference(r.IdentityReference);

                // A rule matches on equal references or, failing that, on equal account names.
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
                    // A Deny rule for any of the rights refuses them; only Allow rules grant them.
                    if (r.AccessControlType == AccessControlType.Deny && (r.FileSystemRights & rights) != 0)
                    {
                        hasPermission = false;
                        break;
                    }
                    // An Allow rule grants only if it alone covers every requested bit: asking for
                    // ReadData|WriteData against a rule allowing only ReadData gives false, and
                    // the loop goes on to later rules.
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
