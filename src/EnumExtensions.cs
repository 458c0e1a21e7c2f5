/*
 * Turns an enum value into display text: a DescriptionAttribute on the value's field supplies a
 * resource key, the project resources supply the text for it, and the key itself or the value's
 * name is used when either is missing.
 */
using System;
using System.Windows;

namespace ValraRel
{
    public static class EnumExtensions
    {
        public static string GetDescription(this System.Enum input)
        {
            // A value with no field of this name, such as an undefined number, goes straight to
            // ToString.
            System.Reflection.FieldInfo field = input.GetType().GetField(input.ToString());
            if (field != null)
            {
                System.ComponentModel.DescriptionAttribute[] attributes = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    System.Resources.ResourceManager resMgr = Properties.Resources.ResourceManager;
                    string descriptionKey = attributes[0].Description;
                    string s = resMgr.GetString(descriptionKey);
                    if (string.IsNullOrEmpty(s))
                    {
                        return descriptionKey;
                    }
                    return s;
                }
            }
            return input.ToString();
        }
    }
}
