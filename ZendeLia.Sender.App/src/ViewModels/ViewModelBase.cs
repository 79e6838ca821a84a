/*
 * Common base giving derived view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeLia.Sender.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
