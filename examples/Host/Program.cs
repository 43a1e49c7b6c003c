// The host example's start: dotnet run --project examples/Host -- examples/Host/demo.scene
using System;
using System.IO;
using CapsulePath.Example;

// Exit code 2 is wrong usage, 1 a failed scene line or scripted action, 0 a full run.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Host -- <scene file>");
    return 2;
}
try
{
    var host = Host.Start(File.ReadAllLines(args[0]));
    string last = null;
    for (int f = 1; f <= host.Frames; f++)
    {
        host.RunFrame(f);
        var report = host.Report();
        // Only frames whose report differs from the last are printed; frame 1 always is, since
        // last starts null.
        if (report != last) Console.Write($"frame {f}:\n{report}");
        last = report;
    }
    return 0;
}
catch (FormatException e)
{
    Console.Error.WriteLine($"{args[0]}: {e.Message}");
    return 1;
}
