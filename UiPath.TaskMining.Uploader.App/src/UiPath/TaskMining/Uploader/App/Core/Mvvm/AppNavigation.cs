/*
 * Navigates a WPF NavigationService by page type and caches one page per type. The current View
 * may cancel the move through a NavigationHandle. After a successful move, the new View receives
 * the same handle, whose Context is the navigation state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Navigation;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Views;
using UiPath.TaskMining.Uploader.App.Views;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    public class AppNavigation : IAppNavigation
    {
        /// <summary>
        /// Holds the latest page instance for each page type, but only start, login and upload
        /// views are ever reused from it.
        /// </summary>
        private readonly Dictionary<RuntimeTypeHandle, Object> _pageContainer = new Dictionary<RuntimeTypeHandle, Object>();
        private readonly NavigationService _navigation;
        public AppNavigation(NavigationService navigation)
        {
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        }

        public bool CanGoBack => _navigation.CanGoBack;

        public void GoBack()
        {
            _navigation.GoBack();
        }

        public void ResetHistory()
        {
            // Empties the back stack, so CanGoBack is false afterwards.
            while (_navigation.CanGoBack)
                _navigation.RemoveBackEntry();
        }

        public bool Navigate<TView>(object navigationState) where TView : Page
        {
            var handle = new NavigationHandle(navigationState);

            // If the outgoing View calls Cancel on the handle, navigation stops and false is
            // returned.
            if (_navigation.Content is View view)
                view.NavigatingFrom(handle);

            if (handle.Cancelled)
                return false;


            var type = typeof(TView).TypeHandle;
            // && binds tighter than ||, so a cached page is reused only if it is a View and also a
            // StartUploadView, LoginView or UploadView; any other type gets a fresh TView on every
            // call.
            var newPageInstance = !_pageContainer.ContainsKey(type)
                ||!(_pageContainer[type] is  View)
                ||!(_pageContainer[type] is  StartUploadView) 
                && !(_pageContainer[type] is  LoginView)
                && !(_pageContainer[type] is  UploadView)
                ? (object)Activator.CreateInstance<TView>() : _pageContainer[type];
            
            if (_pageContainer.ContainsKey(type))
            {
                // A reused StartUploadView is told to reload before it is shown again.
                if (_pageContainer[type] is View startView && _pageContainer[type] is  StartUploadView)
                {
                    startView.OnReload();
                }
            }
            _pageContainer[type] = newPageInstance;
            
            var navigated = _navigation.Navigate(newPageInstance, navigationState);
            if (navigated
                && newPageInstance is View newView)
                newView.NavigatedTo(handle);

            return navigated;
        }
    }

    class NavigationHandle : INavigationHandle, INavigatingFromHandle
    {
        public NavigationHandle(object context)
        {
            Context = context;
        }

        public void Cancel()
        {
            Cancelled = true;
        }

        public object Context { get; }
        public bool Cancelled { get; private set; }
    }
}
