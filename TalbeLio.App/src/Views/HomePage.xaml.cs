using System.ComponentModel;
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Views;

/// <summary>
/// The dashboard: drive status, safe reclaimable space, forecast and the category scan.
/// </summary>
public sealed partial class HomePage : Page
{
    public HomeViewModel ViewModel { get; } = new();

    public HomePage()
    {
        InitializeComponent();
        // The view model lives exactly as long as the page, so its events need no unhooking.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ReviewRequested += OnReviewRequested;
        // The ring has no bindable properties; it sizes itself on load, so it is given its values
        // then and whenever the fractions change.
        Loaded += (_, _) => Ring.SetValues(ViewModel.UsedFraction, ViewModel.ReclaimFraction);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(HomeViewModel.UsedFraction) or nameof(HomeViewModel.ReclaimFraction))
        {
            Ring.SetValues(ViewModel.UsedFraction, ViewModel.ReclaimFraction);
        }
    }

    /// <summary>
    /// The reclaimable figure flies to the results footer, where ResultsPage starts the other half
    /// of the connected animation.
    /// </summary>
    private void OnReviewRequested(object? sender, EventArgs e)
    {
        Motion.Prepare(MotionKeys.Reclaimable, ReclaimableText);
        MainWindow.Instance?.Navigate("results");
    }
}
