/*
 * Its only member, Authenticated, is zero and so the default.
 */
namespace Alrero.Offline.Host.Services;

public enum AlreroOtaVerifyMode
{
    Authenticated,
}
