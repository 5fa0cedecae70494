/*
 * A queue service that gives out the API token and proxy settings and raises ApiTokenUpdated.
 */
using System;

namespace UiPath.ProcessDiscovery.Queue
{
    public interface IApiTokenProvider : IQueueService
    {
        event EventHandler ApiTokenUpdated;

        string GetApiToken(bool includeScheme = false);

        Proxy GetProxySettings();

        bool IsProxyEnabled();
    }
}
