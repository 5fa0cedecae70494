/*
 * Base for models that notify bindings of property changes: subclasses call RaisePropertyChanged
 * from a setter, and CallerMemberName fills in that setter's property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
