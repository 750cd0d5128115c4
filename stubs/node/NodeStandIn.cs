// Stand-in for Windows' node.exe, packed into Loader.payload.zip in its place. Mono runs this
// managed node.exe as it is; it replaces its own process with the machine's node through libc's
// execvp, so arguments, environment and standard streams stay, and the process that the loader
// watches, cancels and kills is node itself.
using System;
using System.Runtime.InteropServices;

static class NodeStandIn
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        var argv = new string[args.Length + 2];
        argv[0] = "node";
        Array.Copy(args, 0, argv, 1, args.Length);
        execvp("node", argv);
        Console.Error.WriteLine("[node.exe] cannot start node: errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
