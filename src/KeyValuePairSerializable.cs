/*
 * A mutable generic key/value struct marked [Serializable], whose get/set properties wrap two
 * private fields.
 */
using System;

namespace ValraRel
{
    /// <remarks>
    /// FOR SERIALIZATION!
    /// </remarks>
    [Serializable]
    public struct KeyValuePairSerializable<TKey, TValue>
    {
        private TKey m_Key;

        private TValue m_Value;

        /// <summary>
        /// Being a struct, a pair read out of a collection or property is a copy, so setting Key or
        /// Value on it leaves the stored pair unchanged.
        /// </summary>
        public TKey Key
        {
            get
            {
                return this.m_Key;
            }
            set
            {
                this.m_Key = value;
            }
        }

        public TValue Value
        {
            get
            {
                return this.m_Value;
            }
            set
            {
                this.m_Value = value;
            }
        }

        public KeyValuePairSerializable(TKey key, TValue value)
        {
            this.m_Key = key;
            this.m_Value = value;
        }
    }
}
