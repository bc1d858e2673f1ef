// Stand-in for the game client, which is built for Windows and can't be had here: it only writes
// the arguments the launcher handed it, one per line, to game-args.txt in its working folder.
System.IO.File.WriteAllLines("game-args.txt", args);
