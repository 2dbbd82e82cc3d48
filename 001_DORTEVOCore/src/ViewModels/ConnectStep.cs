using CommunityToolkit.Mvvm.ComponentModel;
using DORTEVO.Core.Services;

namespace DORTEVO.Core.ViewModels;

// A step on the connect screen, with the word it shows while it is working
// on it.
public sealed partial class ConnectStep : ObservableObject
{
    public ConnectStep(string title, string subtitle)
    {
        Title = title;
        // This sets the field directly, so no change notice fires during construction.
        _subtitle = subtitle;
    }

    public string Title { get; }

    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private StepState _state;
}
