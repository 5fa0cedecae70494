// Namespaces that files of this part import and that hold no type.

namespace UiPath.ProcessDiscovery.Data
{
}

namespace UiPath.Portal.Client.Core.Exceptions
{
}

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Helpers
{
}
