/*
 * Stores a value as a double numerator over an int denominator, parsed from text such as "3/4" or
 * "1.5" and turned back into a double or a string. A zero denominator gives NaN or a signed
 * infinity in both conversions, and default(Ratio) has denominator 0.
 */
using System;
using System.ComponentModel;

namespace ValraRel
{
    public struct Ratio
    {
        [DisplayName("Numerator")]
        public double Numerator { get; set; }

        [DisplayName("Denominator")]
        public int Denominator { get; set; }

        /// <remarks>
        /// ARGUMENTS CORRECTNESS NOT TESTED!
        /// </remarks>
        public static bool TryParse(string s, out Ratio ratio)
        {
            // Every failure path leaves the caller with this NaN over 1.
            ratio = new Ratio(Double.NaN);
            if (s.Contains("/"))
            {
                // "1/2/3" splits into three parts and is rejected; the numerator may be
                // fractional, as "1.5/2" giving 0.75, but the denominator must be a non-zero int.
                // Numbers parse in the current culture.
                var parts = s.Split('/');
                if (parts.Length != 2)
                {
                    return false;
                }
                bool succeeded = double.TryParse(parts[0], out double num);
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
                ratio.Numerator = num;
                ratio.Denominator = den;
            }
            else
            {
                // A plain number gets denominator 1, so "2.5" becomes 2.5 over 1 and prints as
                // "2.5".
                bool succeeded = double.TryParse(s, out double num);
                if (!succeeded)
                {
                    return false;
                }
                ratio.Numerator = num;
                ratio.Denominator = 1;
            }
            return true;
        }

        public Ratio(double numerator, int denominator)
        {
            this.Numerator = numerator;
            this.Denominator = denominator;
        }

        public Ratio(double numerator) : this(numerator, 1)
        {
        }

        /// <summary>
        /// For a zero denominator this follows IEEE division: 0 over 0 is NaN, 3 over 0 positive
        /// infinity, -3 over 0 negative infinity; otherwise 3 over 4 gives 0.75.
        /// </summary>
        public double ToDouble()
        {
            if (this.Denominator == 0)
            {
                if (this.Numerator == 0)
                {
                    return Double.NaN;
                }
                if (this.Numerator > 0)
                {
                    return Double.PositiveInfinity;
                }
                return Double.NegativeInfinity;
            }
            if (this.Denominator == 1)
            {
                return this.Numerator;
            }
            return this.Numerator / this.Denominator;
        }

        public override string ToString()
        {
            if (this.Denominator == 0)
            {
                if (this.Numerator == 0)
                {
                    return Double.NaN.ToString();
                }
                if (this.Numerator > 0)
                {
                    return Double.PositiveInfinity.ToString();
                }
                return Double.NegativeInfinity.ToString();
            }
            if (this.Denominator == 1)
            {
                return Numerator.ToString();
            }
            return String.Format("{0}/{1}", this.Numerator, this.Denominator);
        }
    }
}
