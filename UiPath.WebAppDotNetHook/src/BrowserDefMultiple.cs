/*
 * Combines several browser definitions into one by asking them in constructor order and stopping
 * at the first one that answers. With an empty array, each method returns false or null.
 */
namespace UiPath.WebAppDotNetHook
{
    internal class BrowserDefMultiple : IBrowserDefinition
    {
        private IBrowserDefinition[] SubDefs { get; set; }

        public BrowserDefMultiple(params IBrowserDefinition[] defs)
        {
            SubDefs = defs;
        }

        public bool ProcessCouldContainBrowsers()
        {
            foreach (var subDef in SubDefs)
            {
                if (subDef.ProcessCouldContainBrowsers())
                {
                    return true;
                }
            }
            return false;
        }

        public IBrowser CreateBrowser(IVisual element)
        {
            foreach (var subDef in SubDefs)
            {
                // The first non-null browser wins, so an earlier definition takes precedence over
                // any later one that could also match the same visual.
                var b = subDef.CreateBrowser(element); 
                if (b != null)
                {
                    return b;
                }
            }

            return null;
        }

        public bool Matches(IVisual element)
        {
            foreach (var subDef in SubDefs)
            {
                if (subDef.Matches(element))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
