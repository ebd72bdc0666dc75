/*
 * Hides a grid column by setting its width and minimum width to zero while IsVisible is false, and
 * stores the previous values so they come back when it turns true again. Changes to the dependency
 * property and attachment both go through one update method. The change callback does nothing
 * before attachment because AssociatedObject is still null, so OnAttached applies the current
 * value.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace BusXplorer.Launcher.Behaviors;

public class ColumnDefinitionVisibilityBehavior : Behavior<ColumnDefinition>
{
    public static readonly DependencyProperty IsVisibleProperty =
        DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(ColumnDefinitionVisibilityBehavior), new PropertyMetadata(true, OnIsVisibleChanged));

    public bool IsVisible
    {
        get => (bool)GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    /// <summary>
    /// Both stay null until the column is first hidden, so showing a column that was never hidden
    /// leaves its sizes as they are.
    /// </summary>
    GridLength? _originalWidth;
    double? _originalMinWidth;

    private static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColumnDefinitionVisibilityBehavior behavior)
        {
            var col = behavior.AssociatedObject;
            if (col != null)
            {
                behavior.UpdateColumnVisibility(col, (bool)e.NewValue);
            }
        }
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        UpdateColumnVisibility(AssociatedObject, IsVisible);
    }

    private void UpdateColumnVisibility(ColumnDefinition col, bool visible)
    {
        if (visible)
        {
            if (_originalWidth.HasValue)
                col.Width = _originalWidth.Value;
            if (_originalMinWidth.HasValue)
                col.MinWidth = _originalMinWidth.Value;
        }
        else
        {
            _originalWidth = col.Width;
            _originalMinWidth = col.MinWidth;
            col.Width = new GridLength(0);
            col.MinWidth = 0;
        }
    }
}
