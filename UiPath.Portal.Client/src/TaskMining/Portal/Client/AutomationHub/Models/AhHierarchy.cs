/*
 * JSON model of the hierarchy returned by GetHierarchy: a flat list of levels and a tree of
 * categories. Each category refers to its level by category_level_id and nests its subcategories
 * recursively.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TaskMining.Portal.Client.AutomationHub.Models
{
    public class AhHierarchy
    {
        [JsonProperty(PropertyName = "levels")]
        public List<AhHierarchyLevel> Levels { get; set; }
        [JsonProperty(PropertyName = "categories")]
        public List<AhHierarchyCategory> Categories { get; set; }
    }

    public class AhHierarchyCategory
    {
        [JsonProperty(PropertyName = "category_id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "category_name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "category_level_id")]
        public int LevelId { get; set; }
        [JsonProperty(PropertyName = "category_order_number")]
        public int Order { get; set; }
        /// <summary>
        /// Kept as an int flag exactly as sent in the JSON, not a bool.
        /// </summary>
        [JsonProperty(PropertyName = "category_is_other")]
        public int IsOther { get; set; }
        /// <summary>
        /// Recursive list; Newtonsoft leaves it null when the JSON omits the field.
        /// </summary>
        [JsonProperty(PropertyName = "subcategories")]
        public List<AhHierarchyCategory> Subcategories { get; set; }
    }

    public class AhHierarchyLevel
    {
        [JsonProperty(PropertyName = "category_level_id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "category_level_name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "category_level_slug")]
        public string Slug { get; set; }
    }
}
