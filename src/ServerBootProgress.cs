namespace DorroZo;

/// <summary>
/// Follows a Project Zomboid server's console while it starts: each known start-up line moves the
/// caption on to its step, and the "SERVER STARTED" line finishes the boot.
/// </summary>
public sealed class ServerBootProgress
{
    private static readonly (string Marker, string Status, double Percent)[] Steps =
    [
        ("versionNumber", "Starting the server", 5),
        ("LuaManager", "Loading Lua", 20),
        ("Loading world", "Loading the world", 45),
        ("Workshop", "Checking workshop mods", 60),
        ("Loading: ", "Loading mods and maps", 70),
        ("RCON", "Opening RCON", 85),
        ("SERVER STARTED", "Server started", 100),
    ];

    private int _step = -1;
    private bool _stopped;

    public bool Finished { get; private set; }

    /// <summary>Returns true when the line moves the boot to a later step.</summary>
    public bool Observe(string line, out string status, out double percent, out string detail)
    {
        status = "";
        percent = 0;
        detail = "";
        if (_stopped || Finished)
        {
            return false;
        }
        for (int i = Steps.Length - 1; i > _step; i--)
        {
            if (line.Contains(Steps[i].Marker, StringComparison.OrdinalIgnoreCase))
            {
                _step = i;
                (_, status, percent) = Steps[i];
                detail = line.Trim();
                Finished = i == Steps.Length - 1;
                return true;
            }
        }
        return false;
    }

    public void Stop() => _stopped = true;
}
