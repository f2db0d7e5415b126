/*
 * Base for domain objects whose setters store the new value and then raise PropertyChanged with
 * the property's name.
 */
using System.ComponentModel;

namespace com.torroria.domain.Abstract
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
