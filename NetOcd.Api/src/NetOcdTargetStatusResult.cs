/*
 * Immutable record of a target's core and execution state, alongside the raw DHCSR value.
 */
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

public sealed record NetOcdTargetStatusResult(
    NetOcdProbeInfo Probe,
    byte AccessPort,
    uint AccessPortId,
    string Target,
    string Core,
    CortexMExecutionState State,
    uint Dhcsr);
