/*
 * Gives a type's display name from the project resources, keyed by its short Name, falling back to
 * the Name itself.
 */
using System;

namespace ValraRel
{
    public static class StringUtils
    {
        public static string FriendlyTypeName(Type t)
        {
            string s = Properties.Resources.ResourceManager.GetString(t.Name);
            if (!string.IsNullOrEmpty(s))
            {
                return s;
            }
            return t.Name;
        }
    }
}
