// Stand-in for the MAUI platform's start (see MauiHost.cs): commands come from standard input.
using MauiHost;

var host = Host.Start(Console.Out);
while (Console.ReadLine() is { } line)
    host.Execute(line);
return 0;
