/*
 * Common abstract base for the view models, adding nothing to ObservableObject's change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvoTor.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
