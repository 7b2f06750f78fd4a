namespace Google.Protobuf.Reflection
{
    /// <summary>
    /// Base class for message-level descriptors, encapsulating commonality between
    /// messages and enums.
    /// </summary>
    public interface IDescriptor
    {
        /// <summary>
        /// The name of the type.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The fully qualified name of the type.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Returns the file descriptor this type was declared in.
        /// </summary>
        FileDescriptor File { get; }
    }
}
