// Stand-in for the maker's release service and account service, which can't be had here.
//   ReleaseService.exe serve <release folder> [--port N] [--accounts stubs/accounts.json]
//   ReleaseService.exe build <game folder> <release folder> <version> [options of ReleaseBuilder]
using Zalrato.Stubs;

string? Opt(string name) => Array.IndexOf(args, name) is var i and > 0 && i + 1 < args.Length ? args[i + 1] : null;

switch (args.FirstOrDefault())
{
    case "serve" when args.Length > 1:
        using (var server = new StubServer(args[1], Opt("--accounts"), int.Parse(Opt("--port") ?? "0")))
        {
            Console.WriteLine("Release- und Kontodienst auf " + server.Url + " (Strg+C beendet)");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    case "build" when args.Length > 3:
        var launcher = Array.IndexOf(args, "--launcher") is var l and > 0 && l + 2 < args.Length
            ? (args[l + 1], args[l + 2]) : ((string, string)?)null;
        new ReleaseBuilder(args[1], args[2], args[3])
        {
            Pack = Opt("--pack"),
            GameClient = Opt("--game-client"),
            LaunchExe = Opt("--launch") ?? "runtime/Game.exe",
            LaunchArgs = Opt("--args")?.Split(' ') ?? ["--path", "game", "--"],
            Server = Opt("--server") ?? "127.0.0.1:24555",
            Notes = Opt("--notes") ?? "Version " + args[3],
            Launcher = launcher,
        }.Build();
        Console.WriteLine("Version " + args[3] + " in " + Path.GetFullPath(args[2]));
        return 0;
    default:
        Console.Error.WriteLine("""
            ReleaseService.exe serve <Release-Ordner> [--port N] [--accounts accounts.json]
            ReleaseService.exe build <Spielordner> <Release-Ordner> <Version> [--pack <Unterordner>]
                [--game-client Game.exe] [--launch runtime/Game.exe] [--args "--path game --"]
                [--server host:port] [--notes Text] [--launcher ObdeTo.exe <Version>]
            """);
        return 2;
}
