// Stand-in for the maker's library (Lorvatra): the view-model, tree-item and command bases and the
// small WPF helpers, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Lorvatra
{
    public class BaseItem : INotifyPropertyChanged
    {
        private string _name;
        private string _text;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; OnPropertyChanged(nameof(Text)); }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BaseTreeItem : BaseItem
    {
        private bool _isSelected;
        private bool _isChecked;

        public BaseTreeItem(string fileName)
        {
            Name = fileName;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
        }
    }

    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The window this view model works for.</summary>
        public Window Owner { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void Close(object obj)
        {
            Owner?.Close();
        }
    }

    public class DelegateCommand : ICommand
    {
        public Action<object> ExecuteCommand { get; set; }

        public Func<object, bool> CanExecuteCommand { get; set; }

        private EventHandler _canExecuteChanged;

        /// <summary>Raised by RaiseCanExecuteChanged, and whenever WPF suggests a requery.</summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteCommand == null || CanExecuteCommand(parameter);
        }

        public void Execute(object parameter)
        {
            ExecuteCommand?.Invoke(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class PropertyInfoExtensions
    {
        /// <summary>One property per name: a property hidden with new is listed once.</summary>
        public static IEnumerable<PropertyInfo> DistinctNames(this IEnumerable<PropertyInfo> properties)
        {
            return properties.GroupBy(p => p.Name).Select(g => g.First());
        }
    }

    public static class ExplorerHelper
    {
        /// <summary>Opens the platform's file browser on the file's folder, with the file selected on Windows.</summary>
        public static void OpenFolderAndSelectFile(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else
            {
                Process.Start("xdg-open", "\"" + Path.GetDirectoryName(Path.GetFullPath(path)) + "\"");
            }
        }
    }

    public static class BitmapHelper
    {
        /// <summary>The bitmap as a frozen BitmapImage, encoded in the given format (PNG when null).</summary>
        public static BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, format ?? ImageFormat.Png);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
