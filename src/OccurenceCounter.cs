using System.Collections.Concurrent;

namespace ValraRel
{
    public class OccurenceCounter
    {
        public string Keyword { get; }

        /// <summary>
        /// Gets the occurrence counter value.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// The expected total, fixed at construction, while Count is the running value compared
        /// against it.
        /// </summary>
        public int Occurences { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public OccurenceCounter()
        {
            // The empty constructor gives no keyword and zero expected occurrences.
            Keyword    = string.Empty;
            Occurences = 0;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="keyword">The WM command keyword.</param>
        /// <param name="occurences">The total count occurrences response + ';' + [...] + END.</param>
        public OccurenceCounter(string keyword, int occurences)
        {
            Keyword = keyword;
            Occurences = occurences;
        }
    }
}
