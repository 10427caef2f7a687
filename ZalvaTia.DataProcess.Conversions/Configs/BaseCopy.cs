using System;
using System.ComponentModel;

namespace ZalvaTia.DataProcess.Configs
{
    /// <summary>
    /// Serializable base that raises PropertyChanged for the conversions and their settings.
    /// </summary>
    [Serializable]
    public abstract class BaseCopy : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
