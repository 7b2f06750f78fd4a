namespace Google.Protobuf
{
    /// <summary>
    /// For messages that give their own diagnostic text instead of the default rendering.
    /// </summary>
    public interface ICustomDiagnosticMessage : IMessage
    {
        string ToDiagnosticString();
    }
}
