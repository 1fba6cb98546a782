/*
 * Signals a protocol failure as an IOException that carries an AlreroStatus for callers to
 * inspect.
 */
using Alrero.Offline.Host.Core;

namespace Alrero.Offline.Host.Services;

public sealed class AlreroProtocolException : IOException
{
    public AlreroProtocolException(AlreroStatus status, string message) : base(message)
    {
        Status = status;
    }

    public AlreroStatus Status { get; }
}
