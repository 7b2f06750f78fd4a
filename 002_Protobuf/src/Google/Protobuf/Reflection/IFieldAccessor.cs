namespace Google.Protobuf.Reflection
{
    /// <summary>
    /// Provides access to fields of a message independent of the type of the underlying field.
    /// </summary>
    public interface IFieldAccessor
    {
        /// <summary>
        /// Returns the descriptor describing this field.
        /// </summary>
        FieldDescriptor Descriptor { get; }

        /// <summary>
        /// Clears this field (resetting it to its default value) on the given message.
        /// </summary>
        void Clear(IMessage message);

        /// <summary>
        /// Fetches the value of the this field reflectively.
        /// </summary>
        object GetValue(IMessage message);

        /// <summary>
        /// Mutator for the this field.
        /// </summary>
        void SetValue(IMessage message, object value);
    }
}
