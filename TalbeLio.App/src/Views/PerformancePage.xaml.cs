/*
 * WinUI page that keeps one view model instance and loads its markup-defined layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Views;

public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// Created once per page instance, before the constructor body runs.
    /// </summary>
    public ViewModels.PerformanceViewModel ViewModel { get; } = new();

    public PerformancePage()
    {
        InitializeComponent();
    }
}
