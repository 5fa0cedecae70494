using System.Windows.Controls;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    /// Moves the main window's frame between the views.
    /// </summary>
    public interface IAppNavigation
    {
        /// <summary>
        /// Shows the view of that type; the state reaches it as its navigation handle's Context.
        /// </summary>
        bool Navigate<TView>(object navigationState = null) where TView : Page;
    }
}
