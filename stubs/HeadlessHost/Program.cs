// The start: stands in for the platform that would launch the app. Until MauiProgram joins the
// build it installs the platform stand-ins and reports that the app is not joined yet.
using HeadlessHost;

PlatformHost.Log = Console.Out;
PlatformHost.Install();
Console.WriteLine($"[host] app data: {PlatformHost.AppDataDirectory}");
Console.WriteLine("[host] MauiProgram is not in the build yet; nothing more to start.");
