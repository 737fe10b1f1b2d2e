using System;

namespace TalbeLio.Core.Model;

/// <summary>The shared Risk scale and its invariants.</summary>
public static class RiskExtensions
{
    /// <summary>Wire value used in reports: "safe"/"review"/"caution"/"info".</summary>
    public static string ToWire(this Risk risk) => risk switch
    {
        Risk.Safe => "safe",
        Risk.Review => "review",
        Risk.Caution => "caution",
        Risk.Info => "info",
        _ => throw new ArgumentOutOfRangeException(nameof(risk)),
    };

    /// <summary>
    /// Inverse of ToWire; matching is exact and case-sensitive, so "Safe" throws.
    /// </summary>
    public static Risk ParseRisk(string wire) => wire switch
    {
        "safe" => Risk.Safe,
        "review" => Risk.Review,
        "caution" => Risk.Caution,
        "info" => Risk.Info,
        _ => throw new FormatException($"Unknown risk '{wire}'"),
    };

    /// <summary>Only Risk.Safe is pre-selected.</summary>
    public static bool IsPreselected(this Risk risk) => risk == Risk.Safe;

    /// <summary>Info is display-only and not actionable.</summary>
    public static bool IsActionable(this Risk risk) => risk != Risk.Info;

    /// <summary>True when the action may run unattended.</summary>
    public static bool AllowsUnattended(this Risk risk) => risk == Risk.Safe;
}
