namespace TalbeLio.Core.Forecast;

/// <summary>
/// One free-space reading of a volume, timestamped in Unix milliseconds.
/// </summary>
public sealed record FreeSpaceSample(long TimestampMs, double FreeBytes, double TotalBytes);

/// <summary>
/// Theil–Sen fit: median slope and intercept, the slope's confidence bounds, and the point count.
/// </summary>
public sealed record TheilSenFit(double Slope, double Intercept, double CiLow, double CiHigh, int N);

/// <summary>
/// Outcome of <see cref="StorageForecaster.Forecast"/>. Only <see cref="ForecastStatus.Forecast"/>
/// carries the days and the date; the others say why nothing is predicted.
/// </summary>
public sealed record StorageForecast
{
    public ForecastStatus Status { get; init; }
    public string? Reason { get; init; }
    public int Samples { get; init; }
    public double SpanDays { get; init; }
    public double? SlopeBytesPerDay { get; init; }
    public double? CiLow { get; init; }
    public double? CiHigh { get; init; }
    public double? ConfidenceLevel { get; init; }
    public double? FittedFreeBytes { get; init; }
    public double? DaysEstimate { get; init; }
    public double? DaysEarliest { get; init; }
    public double? DaysLatest { get; init; }
    public string? FullAt { get; init; }
}
