/*
 * Creates its own view model and, each time navigation reaches the page, runs the measure command
 * if the command allows it.
 */
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TalbeLio.App.Views;

public sealed partial class ResourcesPage : Page
{
    public ResourcesPage()
    {
        this.InitializeComponent();
    }

    public ResourcesViewModel ViewModel { get; } = new ResourcesViewModel();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        if (ViewModel.MeasureCommand.CanExecute(null))
        {
            // OnNavigatedTo returns to its caller at this await, so the page is shown while the
            // measurement is still running.
            await ViewModel.MeasureCommand.ExecuteAsync(null);
        }
    }
}
