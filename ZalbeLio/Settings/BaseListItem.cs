using System;
using System.ComponentModel;

namespace ZalbeLio.Settings
{
    /// <summary>
    /// An item of a stored list or a stored object; tells bound views of its changes. The storage
    /// attributes on its properties apply when it is stored.
    /// </summary>
    [Serializable]
    public class BaseListItem : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
