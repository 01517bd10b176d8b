// Stand-in for the installed application FlowKit_Enterprise_OS.exe, which is not part of this source tree.
// A release puts the real application's files into the payload (stubs/App) in place of this one.
// It only writes one line naming itself, its working directory and its arguments, then exits.
using System;
using System.IO;
using System.Reflection;

static class StandIn
{
    static void Main(string[] args)
    {
        Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " ran in " +
            Environment.CurrentDirectory + " with arguments: " + string.Join(" ", args));
    }
}
