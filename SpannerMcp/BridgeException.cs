/// <summary>
/// Carries a finished error message that tool calls return as their reply.
/// </summary>
internal sealed class BridgeException : Exception
{
    public BridgeException(string message) : base(message)
    {
    }
}
