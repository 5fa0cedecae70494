namespace UiPath.ProcessDiscovery.Queue.DataUpload
{
    public static class TransportingConstants
    {
        // waits between transport access checks while reconnecting, the last one repeats
        public static int[] TransportingAccessCheckIntervalsSeconds = { 0, 10, 30, 60, 120, 300 };
    }
}
