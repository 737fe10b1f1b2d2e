namespace TalbeLio.Core.Model;

/// <summary>
/// Status strings stored for operations.
/// </summary>
public static class OperationStatus
{
    public const string Completed = "completed";
    public const string Partial = "partial";
    public const string Failed = "failed";

    // Terminal status of an operation whose applied effects were restored to their prior state.
    public const string RolledBack = "rolled-back";
}
