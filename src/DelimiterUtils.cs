using System;

namespace ValraRel
{
    public static class DelimiterUtils
    {
        /// <summary>
        /// Characters <i>preceding</i> command to signify begining of command.
        /// </summary>
        private static string sm_StartDelimiter;

        /// <summary>
        /// Characters <i>appended</i> to command to signify end of command.
        /// </summary>
        private static string sm_EndDelimiter;

        /// <summary>
        /// Set the characters <i>preceding</i> command to signify begining of command.
        /// </summary>
        public static string StartDelimiter 
        {
            set
            {
                sm_StartDelimiter = value;
            }
        }

        /// <summary>
        /// Set the characters <i>appended</i> to command to signify end of command.
        /// </summary>
        public static string EndDelimiter 
        {
            set
            {
                sm_EndDelimiter = value;
            }
        }

        /// <summary>
        /// If the end and start delimiters are set, returns <paramref name="str"/> <i>enclosed</i> by the delimiters, otherwise returns the same string.
        /// </summary>
        public static string Decorate(string str)
        {
            // Undecorating first avoids doubling delimiters when str is already wrapped; unset
            // delimiters concatenate as empty.
            str = UnDecorate(str);
            str = sm_StartDelimiter + str;
            str += sm_EndDelimiter;
            return str;
        }

        /// <summary>
        /// Returns <paramref name="str"/> undecorated.
        /// </summary>
        public static string UnDecorate(string str)
        {
            string undecorated = str;
            // Only the exact delimiter sequences are removed, so data chars at the edges stay.
            if (!String.IsNullOrEmpty(sm_StartDelimiter) && undecorated.StartsWith(sm_StartDelimiter, StringComparison.Ordinal))
            {
                undecorated = undecorated.Substring(sm_StartDelimiter.Length);
            }
            if (!String.IsNullOrEmpty(sm_EndDelimiter) && undecorated.EndsWith(sm_EndDelimiter, StringComparison.Ordinal))
            {
                undecorated = undecorated.Substring(0, undecorated.Length - sm_EndDelimiter.Length);
            }
            return undecorated;
        }

        /// <summary>
        /// Reports the zero-based index of the last occurrence in this instance of any character 
        /// of the start-delimiter. Returns zero (0) if start-delimiter is not set.
        /// </summary>
        public static int IndexOfStartDelimiter(string str)
        {
            if (!String.IsNullOrEmpty(sm_StartDelimiter))
            {
                // Returns -1 when none is found, which IsDecorated treats as not decorated.
                return str.LastIndexOfAny(sm_StartDelimiter.ToCharArray());
            }
            return 0;
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence in this instance of any character 
        /// in a specified array of Unicode characters. Returns zero (0) if end-delimiter is not set.
        /// </summary>
        public static int IndexOfEndDelimiter(string str)
        {
            if (!String.IsNullOrEmpty(sm_EndDelimiter))
            {
                return str.IndexOfAny(sm_EndDelimiter.ToCharArray());
            }
            return 0;
        }

        /// <summary>
        /// Returns true if <paramref name="str"/> is enclosed by the delimiters.
        /// </summary>
        public static bool IsDecorated(string str)
        {
            if (!String.IsNullOrEmpty(sm_StartDelimiter) && !str.StartsWith(sm_StartDelimiter, StringComparison.Ordinal))
            {
                return false;
            }
            if (!String.IsNullOrEmpty(sm_EndDelimiter) && !str.EndsWith(sm_EndDelimiter, StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// <para>Replaces:</para>
        /// <para> '\n' with 0x0A Line Feed character.</para>
        /// <para> '\r' with 0x0D Carriage Return character.</para>
        /// </summary>
        public static string SerializationDecode(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            // Also turns the two-char text "\3" into char 3, and SerializationEncode reverses each
            // mapping.
            str = str.Replace("\\n", "\n");
            str = str.Replace("\\r", "\r");
            str = str.Replace("\\3", "\x0003");
            return str;
        }

        /// <summary>
        /// <para>Replaces:</para>
        /// <para> '\n' with 'LF' string '\\n'.</para>
        /// <para> '\r' with 'CR' string '\\r'.</para>
        /// </summary>
        public static string SerializationEncode(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            str = str.Replace("\n", "\\n");
            str = str.Replace("\r", "\\r");
            str = str.Replace("\x0003", "\\3");
            return str;
        }
    }
}
