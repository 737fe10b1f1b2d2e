namespace TalbeLio.App.Services;

/// <summary>
/// Stable element keys shared across pages.
/// </summary>
public static class MotionKeys
{
    /// <summary>
    /// Pages that share an element must use this exact key, so changing it breaks the link between
    /// them.
    /// </summary>
    public const string Reclaimable = "cs.reclaimable";
}
