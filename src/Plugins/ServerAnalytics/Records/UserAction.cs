/*
 * One recorded user action with its time, user, country and name, purged by Timestamp after the
 * retention period.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace AnalyticsPlugin
{
    public class UserAction
    {
        [PrimaryKey]
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime Timestamp { get; set; }
        public string Username { get; set; }
        public string UserId { get; set; }
        public string Data { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;

        /// <summary>
        /// ActionParams is persisted as text in ActionParamsBlob through the SQLite extensions
        /// text-blob attribute; the blob column is left out of JSON.
        /// </summary>
        [TextBlob(nameof(ActionParamsBlob))]
        public Dictionary<string, string> ActionParams { get; set; }

        [JsonIgnore]
        public string ActionParamsBlob { get; set; }
    }
}
