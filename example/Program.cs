// The host's part: starts the stand-in game with the plugin loaded, then plays the player from
// the commands on standard input.
using System;

Example.Host.Start();
string line;
while ((line = Console.ReadLine()) != null) Example.Host.Run(line);
