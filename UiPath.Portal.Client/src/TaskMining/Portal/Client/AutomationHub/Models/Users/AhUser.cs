/*
 * User record embedded in a document, mapped from user_* fields: numeric id, email, first and last
 * name, and profile slug.
 */
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.AutomationHub.Models.Users
{
    public class AhUser
    {
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("user_email")]
        public string UserEmail { get; set; }
        [JsonProperty("user_first_name")]
        public string UserFirstName { get; set; }
        [JsonProperty("user_last_name")]
        public string UserLastName { get; set; }
        [JsonProperty("user_profile_slug")]
        public string UserProfileSlug { get; set; }
    }
}
