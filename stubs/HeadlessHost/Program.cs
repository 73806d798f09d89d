// The start: stands in for the platform that launches the app. It builds the real app with
// MauiProgram.CreateMauiApp(), opens its first window and prints each window, page, toast and
// dialog. Each line typed on standard input answers the next dialog; it runs until input closes.
using System.Collections.Concurrent;
using HeadlessHost;
using RestaurantPosMAUI;

var typed = new BlockingCollection<string>();
PlatformHost.Log = Console.Out;
PlatformHost.Install();
PlatformHost.ReadAnswer = () => typed.TryTake(out var line, Timeout.Infinite) ? line : null;
Console.WriteLine($"[host] app data: {PlatformHost.AppDataDirectory}");

HostApp.Start(MauiProgram.CreateMauiApp());

while (Console.ReadLine() is { } line)
    typed.Add(line);
typed.CompleteAdding();
Console.WriteLine("[host] input closed, exiting");
