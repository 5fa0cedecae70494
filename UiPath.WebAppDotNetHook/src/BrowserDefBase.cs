namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Let child classes handle classes. Most of the times few elements are very expensive to traverse through the visual tree(ex. SAP, parent
    /// elements are WPF elements which have thousands of children). Child classes are split on purpose, to avoid complicated if..else statements.
    /// </summary>
    internal abstract class BrowserDefBase : IBrowserDefinition
    {
        public abstract bool ProcessCouldContainBrowsers();

        /// <summary>
        /// Check if this definition (class) can create a browser for this visual.
        /// </summary>
        /// <param name="element">The visual to check</param>
        /// <returns>True if this definition can create a browser out of the given visual</returns>
        public abstract bool Matches(IVisual element);

        /// <summary>
        /// This method will be called only if Matches returns true.
        /// </summary>
        /// <param name="element">The visual browser container from which the Ui element data is extracted</param>
        /// <param name="id">The unique id that this browser NEEDS to include it in it's BrowserId.</param>
        protected abstract IBrowser CreateBrowserInternal(IVisual element, string id);

        /// <summary>
        /// Create a IBrowser out of the given visual element. 
        /// Note that if this element contains nested browsers (windows or iframes) only one of the browsers will 
        /// be returned (this behavior comes from the fact that browsers ids are generated using a visual indexes).
        /// </summary>
        /// <param name="element">The visual browser container from which the Ui element data is extracted</param>
        /// <returns>The browser or null if this definition (class) can't create a browser for the given visual</returns>
        public IBrowser CreateBrowser(IVisual element)
        {
            // Matches is checked first because CreateBrowserInternal may only run for matching
            // visuals. A visual that does not match gives null instead of an exception.
            if (Matches(element) == false)
            {
                return null;
            }

            string id = WebApp.Instance.GetObjectId(element.RawElement);
            // CreateBrowserInternal needs a non-null id to build the BrowserId. Without one, the
            // failure is logged and the caller gets the same null as for a visual that does not
            // match.
            if (id == null)
            {
                ManagedDotNetHook.Logger.DTError($"{nameof(BrowserDefBase)}.{nameof(CreateBrowser)} failed - invalid browserId. This happens if more than MAX_UINT ids were generated.");
                return null;
            }

            return CreateBrowserInternal(element, id);
        }
    }
}
