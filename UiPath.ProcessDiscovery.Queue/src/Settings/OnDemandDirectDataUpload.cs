/*
 * A concrete DirectDataUpload that adds nothing beyond an empty constructor.
 */
using System.IO.Abstractions;

namespace UiPath.ProcessDiscovery.Queue.Settings
{
    public class OnDemandDirectDataUpload : DirectDataUpload
    {
        public OnDemandDirectDataUpload()
        {
        }
    }
}
