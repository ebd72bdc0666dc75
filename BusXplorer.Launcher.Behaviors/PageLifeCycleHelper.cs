/*
 * Forwards a view's Loaded and Unloaded events to its DataContext when that object implements
 * IViewModelLifeCycle. The DataContext is read when each event fires, so a view model assigned
 * after Attach still receives the calls.
 */
using BusXplorer.ViewModel.Infrastructure;
using System.Windows;

namespace BusXplorer.Launcher.Behaviors
{
    public static class PageLifeCycleHelper
    {
        public static void Attach(FrameworkElement view)
        {
            view.Loaded += OnLoaded;
            view.Unloaded += OnUnloaded;
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is IViewModelLifeCycle vm)
            {
                vm.OnLoaded();
            }
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is IViewModelLifeCycle vm)
            {
                vm.OnUnloaded();
            }
        }
    }

}
