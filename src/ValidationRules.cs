/*
 * Three DataAnnotations attributes for numeric settings: two accept only boxed int or double
 * values that are positive or not negative, and the third accepts any value whose string form
 * parses as a double or as a fraction of two unsigned integers.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace ValraRel
{
    /// <summary>
    /// For integer or double.
    /// </summary>
    public class GreaterThanZero : ValidationAttribute
    {
        /// <summary>
        /// Only an exact int or double passes; a long, float, decimal or string holding 5 returns
        /// false.
        /// </summary>
        public override bool IsValid(object value)
        {
            Type t = value.GetType();
            if (t == typeof(int))
            {
                return ((int)value) > 0;
            }
            else if (t == typeof(double))
            {
                return ((double)value) > 0;
            }
            return false;
        }
    }

    /// <summary>
    /// For integer or double.
    /// </summary>
    public class GreaterThanOrEqualToZero : ValidationAttribute
    {
        /// <summary>
        /// Same type rule as above, but zero is accepted.
        /// </summary>
        public override bool IsValid(object value)
        {
            Type t = value.GetType();
            if (t == typeof(int))
            {
                return ((int)value) >= 0;
            }
            else if (t == typeof(double))
            {
                return ((double)value) >= 0;
            }
            return false;
        }
    }

    public class ConvertsToDoubleAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            bool succeeded;
            double val;
            // The pattern admits only unsigned digit fractions like "3/4"; "-3/4" or "3 / 4" falls
            // through to double.TryParse, which rejects them.
            string s = @"^\d+\/\d+$";
            bool isRatio = Regex.IsMatch(value.ToString(), s);
            if (isRatio)
            {
                var parts = value.ToString().Split('/');
                if (parts.Length != 2)
                {
                    return false;
                }
                // A fraction whose parts exceed int range, or whose denominator is zero, fails, so
                // "3/0" is invalid though it matches the pattern.
                succeeded = int.TryParse(parts[0], out int num);
                if (!succeeded)
                {
                    return false;
                }
                succeeded = int.TryParse(parts[1], out int den);
                if (!succeeded)
                {
                    return false;
                }
                if (den == 0)
                {
                    return false;
                }
                val = (double)(num) / den;
            }
            else
            {
                // Anything else must parse as a double in the current culture.
                succeeded = double.TryParse(value.ToString(), out val);
            }
            return succeeded;
        }
    }
}
