namespace TalbeLio.App.Services;

/// <summary>The user's wording for a change that failed with an exception.</summary>
public static class UserMessage
{
    /// <summary>Access denied reads as a permission problem; any other failure as a general one.</summary>
    public static string FromException(Exception ex) =>
        L.Get(ex is UnauthorizedAccessException ? "app.errors.permission" : "app.errors.generic");
}
