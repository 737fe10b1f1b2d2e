/*
 * Ties a named profile path to its browser definition; CachePath may be null.
 */
namespace TalbeLio.Engine.Browsers;

public sealed record BrowserProfile(BrowserDefinition Browser, string Name, string Path, string? CachePath);
