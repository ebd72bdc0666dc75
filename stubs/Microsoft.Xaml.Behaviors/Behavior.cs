// Compile-only stand-in for Behavior<T> of the Microsoft.Xaml.Behaviors.Wpf package (not served by
// the registry): only the members ColumnDefinitionVisibilityBehavior uses, plus Attach/Detach.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior<T> : DependencyObject where T : DependencyObject
{
    protected T AssociatedObject { get; private set; } = null!;

    public void Attach(DependencyObject associatedObject)
    {
        AssociatedObject = (T)associatedObject;
        OnAttached();
    }

    public void Detach()
    {
        AssociatedObject = null!;
    }

    protected virtual void OnAttached()
    {
    }
}
