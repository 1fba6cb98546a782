/*
 * Names each stage of a probe connection, from discovery to reading core status.
 */
namespace NetOcd.Api;

public enum NetOcdConnectionStage
{
    ProbeDiscovery,
    ProbeOpen,
    ProbeAuthentication,
    SwdInitialization,
    DebugPortPowerUp,
    AccessPortInitialization,
    CoreStatusRead,
}
