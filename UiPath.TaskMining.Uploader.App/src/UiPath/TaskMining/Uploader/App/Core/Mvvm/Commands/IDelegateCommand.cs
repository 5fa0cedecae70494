using System.Windows.Input;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm.Commands
{
    public interface IDelegateCommand : ICommand
    {
        /// <summary>
        /// Tells the bound controls to ask CanExecute again.
        /// </summary>
        void RaiseCanExecuteChanged();
    }
}
