/*
 * Two plain data classes hold a player's profile and its nested season details; the string and
 * object properties start non-null, with empty strings and new instances, so readers need no null
 * checks for them.
 */
using System;
using System.Collections.Generic;
using Midnight.Launcher.Services;

namespace Midnight.Launcher.Services
{
    /// <summary>
    /// Player profile data model
    /// </summary>
    public sealed class PlayerProfile
    {
        public string Uuid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime JoinedAt { get; set; }
        public double PlayedHours { get; set; }
        public List<AchievementInfo> Achievements { get; set; } = new();
        /// <summary>
        /// These counts are set on their own, and nothing here keeps them in step with the
        /// Achievements list.
        /// </summary>
        public int AchievementCount { get; set; }
        public int AchievementTotal { get; set; }
        public ProfileSeason Season { get; set; } = new();
        /// <summary>
        /// This is the only string here that may be null, since it has no default.
        /// </summary>
        public string? Visibility { get; set; }
    }

    /// <summary>
    /// Season info for profile
    /// </summary>
    public sealed class ProfileSeason
    {
        public string Name { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool Pass { get; set; }
    }
}
