/*
 * Writes one command line, ended by WriteLine's newline, to the process's standard input, which
 * must have been redirected at start or StandardInput throws.
 */
using System.Diagnostics;

namespace DorroZo;

// Writes a console command to a game server's stdin - the way a server that has no admin
// API still takes runtime input. A game whose server talks over a socket instead
// implements IConsoleTransport itself.
internal static class StdinTransport
{
    public static void Send(Process process, string line) =>
        process.StandardInput.WriteLine(line);
}
