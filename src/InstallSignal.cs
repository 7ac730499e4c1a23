namespace DorroZo;

/// <summary>
/// One progress reading of an install: a status line, a percent when known, the bytes done of the
/// total, and the part number when the download comes in parts.
/// </summary>
public sealed class InstallSignal
{
    public string Status { get; init; } = "";
    public double? Percent { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public int Part { get; init; }
    public int PartCount { get; init; }
}
