/*
 * Wraps one server's settings as display texts that are recomputed on every read: its UDP port,
 * its player limit with a label, and its name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace DorroZo
{
    public sealed class PalworldHomeServer
    {
        public required PalworldServer Server { get; init; }
        public string VersionText => $"UDP {Server.Port}";
        /// <summary>
        /// Only a limit of exactly 1 takes the singular: 1 gives "1 player", while 0 gives "0
        /// players" and 32 gives "32 players".
        /// </summary>
        public string ModsText => Server.MaxPlayers + (Server.MaxPlayers == 1 ? " player" : " players");
        public string NameText => Server.ServerName;
    }
}
