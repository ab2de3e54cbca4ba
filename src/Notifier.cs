using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LormeLix
{
    /// <summary>
    /// Base of the bindable classes that are not windows (WindowNotifier is the windows' one).
    /// Assigning an equal value raises no notification.
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
