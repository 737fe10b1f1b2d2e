/*
 * Pairs a navigation tag with a title that ToString returns for display.
 */
namespace TalbeLio.App;

public sealed record NavTarget(string Tag, string Title)
{
    public override string ToString() => Title;
}
