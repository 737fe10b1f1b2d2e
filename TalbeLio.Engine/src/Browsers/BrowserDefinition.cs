/*
 * Immutable description of one browser: its identifiers, engine kind, paths, process and
 * executable names.
 */
namespace TalbeLio.Engine.Browsers;

public sealed record BrowserDefinition(
    string Id,
    string DisplayName,
    BrowserEngineKind Engine,
    string BaseToken,
    string RelativeRoot,
    string ProcessName,
    string ExeName,
    string ClearDataUrl);
