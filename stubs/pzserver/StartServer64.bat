#!/bin/sh
# Stand-in for the Project Zomboid dedicated server (a game server that is not rebuilt here). It
# prints the start-up lines a real server prints, in order, answers console commands read from
# stdin and stops on quit. The tests put it in a server folder as StartServer64.bat.
echo "versionNumber=41.78.16 demo=false"
echo "LuaManager: loading the server's Lua"
echo "Loading world"
echo "RCON: listening on port 27015"
echo "*** SERVER STARTED ****"
while read -r line; do
  case "$line" in
    quit) echo "Saving the world and quitting."; exit 0 ;;
    save) echo "World saved." ;;
    players) echo "Players connected (0):" ;;
    servermsg*) echo "Message sent: ${line#servermsg }" ;;
    *) echo "Unknown command: $line" ;;
  esac
done
