// Starts the stand-in for the WelsaVio update server (not the real server):
// dotnet run --project stubs/UpdateServer -- <client folder> <version> [port]
using WelsaVio.Stubs;

var port = args.Length > 2 ? int.Parse(args[2]) : 8080;
UpdateServer.Start(args[0], args[1], port);
Console.WriteLine($"WelsaVio update server stand-in: {Path.GetFullPath(args[0])} as client {args[1]} on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
