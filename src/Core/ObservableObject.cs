/*
 * Base for the notifying view models: each property setter routes through SetProperty, which
 * stores the new value and raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RgbLedStripController.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the value really changes.
    /// </summary>
    protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // CallerMemberName fills in the calling setter's property name, so setters pass nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
