// Stand-in for the carrier's line server (see LineServer.cs).
// Usage: LineServer <profile file> [address:port]   (127.0.0.1:5060 when no address is given)
using System.Net;
using HikariDenwaProbe.Stubs;

if (args.Length is 0 or > 2)
{
    Console.Error.WriteLine("使い方: LineServer <プロファイルのファイル> [アドレス:ポート]");
    return 2;
}

var at = args.Length == 2 ? IPEndPoint.Parse(args[1]) : new IPEndPoint(IPAddress.Loopback, 5060);
using var server = new LineServer(at, args[0]);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

Console.WriteLine($"回線サーバの代わりを {server.EndPoint} で動かしています（プロファイル: {args[0]}）。Ctrl+C で止めます。");
try
{
    await server.RunAsync(stop.Token);
}
catch (OperationCanceledException)
{
}
return 0;
