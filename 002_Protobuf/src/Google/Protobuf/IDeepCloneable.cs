namespace Google.Protobuf
{
    /// <summary>
    /// Provides a method for cloning a message via <see cref="Clone"/> with a return type of T.
    /// </summary>
    /// <typeparam name="T">Specific type of object returned.</typeparam>
    public interface IDeepCloneable<T>
    {
        /// <summary>
        /// Performs a deep clone of the current object.
        /// </summary>
        /// <returns>A new object which is a deep clone of the current one.</returns>
        T Clone();
    }
}
