/*
 * Result of GetPublicKeyAsync: a versioned key string for the given study.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class StudyPublicKeyResponse
    {
        public Guid StudyId { get; set; }

        public string Version { get; set; }

        public string Key { get; set; }
    }
}
