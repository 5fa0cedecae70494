/*
 * Points the service addresses in a JSON settings file at one custom base URL. It reads and
 * deserializes the file, overwrites ServiceUrl and six service addresses, writes the result back
 * to the same file and returns the updated object.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using TaskMining.Uploader.App.Core.Model;

namespace TaskMining.Uploader.App.Core.Helpers
{
    public class AppSettingsHelper
    {
        /// <summary>
        /// The Auth and Endpoints objects must exist in the JSON, or these assignments throw a
        /// NullReferenceException before the file is rewritten.
        /// </summary>
        public static AppSettings UpdateSettingsByCustomUrl(string customUrl, string settingFileUrl = "appsettings.json")
        {
            var settingContent = File.ReadAllText(settingFileUrl);
            var setting = JsonConvert.DeserializeObject<AppSettings>(settingContent);
            
            setting.ServiceUrl = customUrl;
            
            // Default pattern is 
            // "{organization}/portal_/home"
            // "{organization}/{tenant}/aifabric_"
            // "{organization}/{tenant}/taskmining_"
            setting.Auth.IdentityService = Combine(customUrl, EndpointsConstants.IdentityServiceExtUrl);
            setting.Endpoints.OrganizationService = Combine(customUrl, EndpointsConstants.OrganizationServiceExtUrl);
            setting.Endpoints.PortalService = Combine(customUrl, EndpointsConstants.PortalServiceExtUrl);
            setting.Endpoints.AiCenterService = Combine(customUrl, EndpointsConstants.AiCenterExtUrl);
            setting.Endpoints.TaskMiningService = Combine(customUrl, EndpointsConstants.TaskMiningExtUrl);
            setting.Endpoints.DiscoveryService = Combine(customUrl, EndpointsConstants.DiscoveryServiceExtUrl);
            
            // Only properties mapped on AppSettings are written back, so any other keys in the
            // original file are lost.
            var output = JsonConvert.SerializeObject(setting, Formatting.Indented);
            File.WriteAllText(settingFileUrl, output);

            return setting;
        }

        private static string Combine(string uri1, string uri2)
        {
            uri1 = uri1.TrimEnd('/');
            uri2 = uri2.TrimStart('/');
            return $"{uri1}/{uri2}";
        }

    }
}
