/*
 * Lists Task Scheduler tasks that have a logon trigger and switches a task on or off, all through
 * the late-bound Schedule.Service COM object. Enumerate walks the folders depth-first from the
 * root using a stack, and yields one StartupEntry per matching task. Each entry's command is taken
 * from the task's first action. SetEnabled reports an access denial as RequiresElevationException.
 */
namespace TalbeLio.Windows.Platform.Startup;

/// <summary>
/// Scheduled tasks with a logon trigger (tasks under the \Microsoft folder are excluded).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class LogonTasks
{
    private const int TASK_TRIGGER_LOGON = 9;
    private const int TASK_ENUM_HIDDEN = 1;

    public static IEnumerable<StartupEntry> Enumerate()
    {
        Type? type = Type.GetTypeFromProgID("Schedule.Service");
        // If the Schedule.Service ProgID is not registered, the sequence is empty.
        if (type == null) { yield break; }

        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        var folders = new Stack<dynamic>();
        folders.Push(service.GetFolder("\\"));
        while (folders.Count > 0)
        {
            dynamic folder = folders.Pop();
            // Subfolders are pushed only after this check, so a skipped folder's whole subtree is
            // skipped too.
            if (((string)folder.Path).StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase)) { continue; }

            foreach (var sub in folder.GetFolders(0)) { folders.Push(sub); }

            foreach (var task in folder.GetTasks(TASK_ENUM_HIDDEN))
            {
                bool logon = false;
                foreach (var trigger in task.Definition.Triggers)
                {
                    if ((int)trigger.Type == TASK_TRIGGER_LOGON) { logon = true; break; }
                }
                if (!logon) { continue; }

                string? command = null;
                foreach (var action in task.Definition.Actions)
                {
                    // Only the first action is read. An action without a Path member throws a
                    // binder exception, which leaves command null.
                    try { command = (string)action.Path; break; } catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { break; }
                }

                yield return new StartupEntry(
                    (string)task.Name, command, StartupSource.ScheduledTask,
                    (bool)task.Enabled, isRunningAsAdmin: true, subtitle: (string)task.Path);
            }
        }
    }

    /// <summary>Enables or disables a task; throws when the change needs the elevated helper.</summary>
    public static void SetEnabled(string taskPath, bool enabled)
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service") ?? throw new PlatformNotSupportedException())!;
        service.Connect();
        // For "\Foo\Bar" the last backslash is at 4, giving folder "\Foo" and name "Bar". For
        // "\Bar" it is at 0, and Max raises the cut to 1, giving folder "\".
        string folderPath = taskPath[..Math.Max(1, taskPath.LastIndexOf('\\'))];
        dynamic task = service.GetFolder(folderPath).GetTask(taskPath[(taskPath.LastIndexOf('\\') + 1)..]);
        try { task.Enabled = enabled; }
        catch (UnauthorizedAccessException ex) { throw new RequiresElevationException("This scheduled task can only be changed by the elevated helper: " + ex.Message); }
    }
}
