// Stand-in for the cloud API server: runs it by itself until Ctrl+C.
// Usage: dotnet run --project stubs/PosCloudApi [port]   (default 5443; 0 picks a free port)
using PosCloudApi;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5443;
await using var server = await CloudApiServer.StartAsync(port);
Console.WriteLine($"PosCloudApi listening on {server.BaseUrl} (127.0.0.1). Ctrl+C stops it.");
Console.WriteLine($"appconfig.local.json: {{\"AuthApiBaseUrl\":\"{server.BaseUrl}\",\"AuthApiHostIp\":\"127.0.0.1\"}}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
