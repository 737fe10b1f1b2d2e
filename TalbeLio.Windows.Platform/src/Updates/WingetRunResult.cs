/*
 * Holds a winget run's exit code and output, treating exit code zero as success and asking
 * WingetCommands for an explanation.
 */
using TalbeLio.Engine.Updates;

namespace TalbeLio.Windows.Platform.Updates;

public sealed record WingetRunResult(int ExitCode, string Output)
{
    public string Explanation => WingetCommands.ExplainExitCode(ExitCode);
    public bool Succeeded => ExitCode == 0;
}
