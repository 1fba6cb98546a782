namespace NetOcd.Formats;

/// <summary>Sector-aligned range erased before a firmware image is downloaded.</summary>
public sealed record FlashEraseOperation(uint Address, uint Size);

/// <summary>One page-sized transfer assembled from possibly sparse image bytes.</summary>
public sealed record FlashProgramOperation(uint Address, byte[] Data, int ImageByteCount);
