using System;

namespace ValraRel
{
    /// <summary>
    /// An enum value and its readable description, for a combo box.
    /// </summary>
    public class ViewModel_EnumDescriptor
    {
        public Enum Value { get; }

        public string Description { get; }

        public ViewModel_EnumDescriptor(Enum value)
        {
            Value = value;
            Description = value.GetDescription();
        }
    }
}
