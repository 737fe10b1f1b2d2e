using TalbeLio.Engine.Reports;
using Microsoft.UI.Xaml;

namespace TalbeLio.App.Services;

/// <summary>
/// Exports the report as JSON. In the sandbox it is written to the export directory; otherwise a save
/// picker asks for the file. Returns the file name for the confirmation toast, or null when cancelled.
/// </summary>
public static class ReportSaver
{
    public static async Task<string?> ExportAsync(Window? owner)
    {
        // The report is built and serialized off the calling thread so a large report does not
        // block the UI while the JSON is produced.
        var json = await Task.Run(() => AppServices.Current.BuildReport().ToJson());
        var name = ReportExport.SuggestedFileName(DateTimeOffset.Now);
        // Sandbox/test hook writes to the export directory instead of choosing a file.
        if (TestHooks.ExportDirectoryOverride is { } dir)
        {
            Directory.CreateDirectory(dir);
            // The suggested name carries no extension, so ".json" is appended here; the picker
            // adds it from the file type choice instead.
            var path = Path.Combine(dir, name + ".json");
            await File.WriteAllTextAsync(path, json);
            TestHooks.Event("report-exported", Path.GetFileName(path));
            return Path.GetFileName(path);
        }
        var picker = new global::Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = name,
            SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
        // Without a window handle the picker cannot be parented; a null owner skips the
        // initialization and shows the picker unparented.
        if (owner is not null)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled, which the caller treats as no export rather than
        // an error.
        if (file is null) return null;
        await File.WriteAllTextAsync(file.Path, json);
        return file.Name;
    }
}
