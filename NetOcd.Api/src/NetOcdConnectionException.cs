/*
 * Connection failure exception that keeps the failing stage alongside its message and its wrapped
 * inner exception.
 */
namespace NetOcd.Api;

public sealed class NetOcdConnectionException : NetOcdException
{
    public NetOcdConnectionException(NetOcdConnectionStage stage, string message, Exception innerException)
        : base(message, innerException)
    {
        Stage = stage;
    }

    public NetOcdConnectionStage Stage { get; }
}
