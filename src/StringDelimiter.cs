/*
 * Recognizes a multi-character delimiter one character at a time, keeping separate match positions
 * for the pass that counts incoming characters and the later pass that splits them into messages,
 * so each pass finds the same boundaries. An empty or null delimiter matches every character,
 * making each character its own message.
 */
namespace ValraRel
{
    public class StringDelimiter
    {
        /// <summary>
        /// Number of delimiter characters matched so far in each pass, reset to 0 once the whole
        /// delimiter is seen.
        /// </summary>
        private int m_EnqueuingIdx = 0;
        private int m_DequeuingIdx = 0;

        public string Delimiter { get; }

        public StringDelimiter(string delimiter)
        {
            this.Delimiter = delimiter;
            this.m_EnqueuingIdx = 0;
            this.m_DequeuingIdx = 0;
        }

        public bool IsDelimiter_Enqueue(char c)
        {
            if (string.IsNullOrEmpty(this.Delimiter))
            {
                return true;
            }
            // With delimiter CR LF, a CR moves the position to 1 and the following LF reaches 2,
            // the length, which reports a match and restarts at 0.
            if (this.Delimiter[this.m_EnqueuingIdx] == c)
            {
                this.m_EnqueuingIdx++;
                if (this.m_EnqueuingIdx == this.Delimiter.Length)
                {
                    this.m_EnqueuingIdx = 0;
                    return true;
                }
            }
            else
            {
                // On mismatch c may still start the delimiter, so "\r\r\n" matches "\r\n".
                this.m_EnqueuingIdx = (this.Delimiter[0] == c) ? 1 : 0;
            }
            return false;
        }

        public bool IsDelimiter_dequeue(char c)
        {
            if (string.IsNullOrEmpty(this.Delimiter))
            {
                return true;
            }
            if (this.Delimiter[this.m_DequeuingIdx] == c)
            {
                this.m_DequeuingIdx++;
                if (this.m_DequeuingIdx == this.Delimiter.Length)
                {
                    this.m_DequeuingIdx = 0;
                    return true;
                }
            }
            else
            {
                this.m_DequeuingIdx = (this.Delimiter[0] == c) ? 1 : 0;
            }
            return false;
        }
    }
}
