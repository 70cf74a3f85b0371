/*
 * Shared observable base class for the application's view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace pelvelia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
