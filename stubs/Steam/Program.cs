// Stand-in for the Steam client, not the client itself: "-applaunch ID ARGS..." prints the app id and
// starts MacroWin.exe from this folder with ARGS; without -applaunch it idles as the running client.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

int launch = Array.IndexOf(args, "-applaunch");
if (launch < 0 || launch + 1 >= args.Length)
{
    Thread.Sleep(Timeout.Infinite);
}

Console.WriteLine("applaunch: " + args[launch + 1]);
ProcessStartInfo tool = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MacroWin.exe"));
foreach (string arg in args[(launch + 2)..])
{
    tool.ArgumentList.Add(arg);
}
Process.Start(tool);
