/*
 * Base for view models that raise both INotifyPropertyChanging and INotifyPropertyChanged.
 * RaiseAndSetIfChanged raises one before and one after the assignment, and CallerMemberName
 * supplies the calling property's name.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public abstract class ViewModelBase : INotifyPropertyChanging, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event PropertyChangingEventHandler PropertyChanging;

        protected T RaiseAndSetIfChanged<T>(ref T backingField, T newValue, [CallerMemberName] string propertyName = null)
        {
            // An equal value leaves the field untouched and raises nothing, so setting Version to
            // its current text fires no events.
            if (EqualityComparer<T>.Default.Equals(backingField, newValue))
                return newValue;

            RaisePropertyChanging(propertyName);
            backingField = newValue;
            RaisePropertyChanged(propertyName);
            return newValue;
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void RaisePropertyChanging(string propertyName)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
    }
}
