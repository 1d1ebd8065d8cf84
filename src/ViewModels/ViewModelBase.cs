/*
 * Common base for view models, adding change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IaVideoCutty.ViewModels;

public abstract class ViewModelBase : ObservableObject;
