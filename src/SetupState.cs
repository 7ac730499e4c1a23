/*
 * Holds the host's chosen setup as mutable properties with starting defaults. Every folder and
 * file path is computed on each read from InstallRoot, ServerDirectory, ServerName or the user
 * profile, so changing one of those moves the paths built from it. ResolvedBetaBranch turns the
 * free-text branch choice into a branch name, or an empty string for the current release.
 */
using System;
using System.IO;
namespace DorroZo
{
    public sealed class SetupState
    {
        public string InstallRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PZServer");
        public int MemoryGb { get; set; } = 4;
        public string ServerName { get; set; } = "servertest";
        public string PublicName { get; set; } = "Project Zomboid Server";
        public string JoinPassword { get; set; } = "";
        public int MaxPlayers { get; set; } = 8;
        public int GamePort { get; set; } = 16261;
        public int DirectPort { get; set; } = 16262;
        public bool OpenToPublic { get; set; } = true;
        public bool LegacyBuild41 { get; set; }

        public string BetaBranch { get; set; } = "";

        /// <summary>
        /// Trimmed text is classified in order. Blank gives legacy41 only when LegacyBuild41 is
        /// set, and otherwise empty. The named current-release words give empty. Any text starting
        /// with legacy41 gives legacy41, and anything else passes through trimmed. Examples: "
        /// Legacy41 (Build 41) " gives "legacy41", "Public" gives "", and "unstable" gives
        /// "unstable".
        /// </summary>
        public string ResolvedBetaBranch()
        {
            string t = BetaBranch.Trim(); if (t.Length == 0) return LegacyBuild41 ? "legacy41" : "";
            if (t.Equals("Current version", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Current stable", StringComparison.OrdinalIgnoreCase)
                || t.Equals("stable", StringComparison.OrdinalIgnoreCase)
                || t.Equals("public", StringComparison.OrdinalIgnoreCase)
                || t.Equals("default", StringComparison.OrdinalIgnoreCase)) return "";
            // StartsWith lets descriptive labels after the branch name resolve to the bare name
            // legacy41.
            if (t.Equals("legacy41  (Build 41)", StringComparison.OrdinalIgnoreCase) || t.StartsWith("legacy41", StringComparison.OrdinalIgnoreCase)) return "legacy41";
            return t;
        }
        public string SteamCmdDir => Path.Combine(InstallRoot, "steamcmd");

        /// <summary>
        /// The folder steamcmd installs into. An empty value resolves to the
        /// "server" folder under the install root.
        /// </summary>
        public string ServerDir => !string.IsNullOrWhiteSpace(ServerDirectory)
            ? ServerDirectory
            : Path.Combine(InstallRoot, "server");

        public string ServerDirectory { get; set; } = "";
        public string SettingsPath => Path.Combine(InstallRoot, "solvirel-settings.json");
        public string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "Server");
        /// <summary>
        /// The ini location depends on ServerName and the user profile, not on InstallRoot. For
        /// example, ServerName servertest gives Zomboid\Server\servertest.ini under the profile
        /// folder.
        /// </summary>
        public string IniPath => Path.Combine(ConfigDir, ServerName + ".ini");
    }
}
