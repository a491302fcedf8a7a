using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lanvonex.Setup.Mvvm;

/// <summary>
/// Base for view models: Set stores a changed value and raises PropertyChanged for it.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is equal to the stored one.
    /// </summary>
    protected bool Set<T>(ref T Field, T Value, [CallerMemberName] string Name = "")
    {
        if (EqualityComparer<T>.Default.Equals(Field, Value))
        {
            return false;
        }

        Field = Value;
        Raise(Name);
        return true;
    }

    protected void Raise(string Name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Name));
}
