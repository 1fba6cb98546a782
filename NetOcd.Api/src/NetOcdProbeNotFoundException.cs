/*
 * Probe-not-found exception that takes only a message, so no inner exception reaches the base.
 */
namespace NetOcd.Api;

public sealed class NetOcdProbeNotFoundException : NetOcdException
{
    public NetOcdProbeNotFoundException(string message) : base(message)
    {
    }
}
