using System;
using System.Collections.Generic;

namespace DrareNex.SimHubPlugin
{
	/// <summary>
	/// Top-level plugin settings, persisted to SimHub's user data directory by
	/// IPluginExtensions.ReadCommonSettings/SaveCommonSettings. Profiles are
	/// auto-created per game the first time the user runs that game; the
	/// "_default" profile is the fallback for games without a dedicated entry.
	/// </summary>
	public class DrareNexSettings
	{
		/// <summary>Game name (e.g. "AssettoCorsaCompetizione") → per-game tuning.</summary>
		public Dictionary<string, GameProfile> Profiles { get; set; } = new Dictionary<string, GameProfile>();

		/// <summary>Show the live position/velocity/G monitoring section in the settings UI.</summary>
		public bool ShowLiveMonitoring { get; set; } = true;

		/// <summary>Plugin license key, entered by user.</summary>
		public string LicenseKey { get; set; } = "";

		/// <summary>Last validated license token. Empty on first run / demo.</summary>
		public string LicenseToken { get; set; } = "";

		/// <summary>Last successful license check.</summary>
		public System.DateTime LicenseLastValid { get; set; } = System.DateTime.MinValue;
	}
}
