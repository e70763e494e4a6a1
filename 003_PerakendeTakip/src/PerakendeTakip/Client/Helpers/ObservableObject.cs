using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PerakendeTakip.Client.Helpers;

/// <summary>
/// Base class for view models. SetProperty raises PropertyChanged only when the value changes and
/// returns whether it did.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
