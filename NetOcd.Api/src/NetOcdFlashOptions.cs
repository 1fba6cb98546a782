/*
 * Adds firmware, target and pack paths to the connection options, and the required modifier makes
 * every initializer set them.
 */
namespace NetOcd.Api;

public sealed record NetOcdFlashOptions : NetOcdConnectionOptions
{
    public required string FirmwarePath { get; init; }

    public required string Target { get; init; }

    public required string PackPath { get; init; }

    public bool Verify { get; init; }

    /// <summary>
    /// This defaults to true, while Verify defaults to false.
    /// </summary>
    public bool ResetAfterProgramming { get; init; } = true;
}
