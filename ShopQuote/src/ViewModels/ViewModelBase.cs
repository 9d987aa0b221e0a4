/*
 * Common base that gives every view model property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ShopQuote.ViewModels;

public abstract class ViewModelBase : ObservableObject;
