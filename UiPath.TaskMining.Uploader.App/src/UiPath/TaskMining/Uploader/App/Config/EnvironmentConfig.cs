namespace UiPath.TaskMining.Uploader.App.Config
{
    /// <summary>
    /// The "Endpoints" section: base URLs of the services; {organization} and {tenant} are filled from the signed-in authority.
    /// </summary>
    public class EnvironmentConfig
    {
        public string OrganizationService { get; set; }

        public string PortalService { get; set; }

        public string AiCenterService { get; set; }

        public string TaskMiningService { get; set; }

        public string DiscoveryService { get; set; }

        public string AnalyzerGateway { get; set; }
    }
}
