/*
 * Probe-selection exception that takes only a message, leaving the inner exception null through
 * the base default.
 */
namespace NetOcd.Api;

public sealed class NetOcdProbeSelectionException : NetOcdException
{
    public NetOcdProbeSelectionException(string message) : base(message)
    {
    }
}
