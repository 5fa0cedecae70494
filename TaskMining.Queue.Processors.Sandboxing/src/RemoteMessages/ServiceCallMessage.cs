/*
 * Serializable payload for a service call; it declares no members.
 */
using System;

namespace TaskMining.Queue.Processors.Sandboxing.Core.RemoteMessages
{
    [Serializable]
    public class ServiceCallMessage
    {
    }
}
