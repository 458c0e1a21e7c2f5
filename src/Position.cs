using System;

namespace ValraRel
{
    /// <summary>
    /// A stored position of the stage.
    /// </summary>
    [Serializable]
    public class Position
    {
        /// <summary>
        /// Gets or sets the name of the position.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the position (µm).
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Empty constructor, for the serializer.
        /// </summary>
        public Position()
        {
        }

        public Position(string name, int value)
        {
            Name = name;
            Value = value;
        }
    }
}
