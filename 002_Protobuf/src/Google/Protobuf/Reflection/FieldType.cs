namespace Google.Protobuf.Reflection
{
    /// <summary>
    /// The well known types, matching google/protobuf/descriptor.proto
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Double field
        /// </summary>
        Double = 0,

        /// <summary>
        /// Float field
        /// </summary>
        Float = 1,

        /// <summary>
        /// Int64
        /// </summary>
        Int64 = 2,

        /// <summary>
        /// UInt64
        /// </summary>
        UInt64 = 3,

        /// <summary>
        /// Int32 field
        /// </summary>
        Int32 = 4,

        /// <summary>
        /// FIXED64 field
        /// </summary>
        Fixed64 = 5,

        /// <summary>
        /// FIXED32 field
        /// </summary>
        Fixed32 = 6,

        /// <summary>
        /// BOOL field
        /// </summary>
        Bool = 7,

        /// <summary>
        /// String field
        /// </summary>
        String = 8,

        /// <summary>
        /// Group field
        /// </summary>
        Group = 9,

        /// <summary>
        /// Embedded Message field
        /// </summary>
        Message = 10,

        /// <summary>
        /// Bytes field
        /// </summary>
        Bytes = 11,

        /// <summary>
        /// UInt32 field
        /// </summary>
        UInt32 = 12,

        /// <summary>
        /// SFixed32 field
        /// </summary>
        SFixed32 = 13,

        /// <summary>
        /// SFixed64 field
        /// </summary>
        SFixed64 = 14,

        /// <summary>
        /// SInt32 field
        /// </summary>
        SInt32 = 15,

        /// <summary>
        /// SInt64 field
        /// </summary>
        SInt64 = 16,

        /// <summary>
        /// Enum field
        /// </summary>
        Enum = 17
    }
}
