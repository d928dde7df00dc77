using System.IO;
using System.Linq;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SynoNia;

public static class Program
{
    // The single binary serves both processes: `--studio` hands the rest
    // straight to the Studio's Main.
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--studio")
        {
            // With only "--studio" given, rest is empty, FirstOrDefault returns null and the
            // console is attached.
            var rest = args[1..];
            // Attach before dispatch so the operator sees help and progress.
            // The pipe worker stays headless: its protocol runs over the pipe it is given.
            if (rest.FirstOrDefault() != "--pipe") AttachConsole(-1);
            var code = 0;
            // The studio runs on its own MTA thread because Main is STA. The exit code is set
            // inside the closure and read only after Join.
            var t = new Thread(() => { code = MelvitraStudio.Program.Main(rest); }) { Name = "studio" };
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            t.Join();
            return code;
        }
        // The migration proof, run against a copy rather than the live folder.
        if (args.Length > 1 && args[0] == "--migrate-test")
        {
            AttachConsole(-1);
            // The proof rewrites the folder it is given, so the real data
            // folder is refused.
            var full = Path.GetFullPath(args[1]);
            // Trailing backslashes are trimmed so "C:\x\" and "C:\x" count as the same folder. The
            // comparison ignores case, as Windows paths do.
            if (string.Equals(full.TrimEnd('\\'),
                    Path.GetFullPath(Core.Storage.DataFolders.Resolve()).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("migrate-test: refused, that is the real data folder; give it a copy");
                return 2;
            }
            // Only three version parts are passed, and a missing version becomes 0.0.0. The exit
            // code is 0 when the check reports nothing and 1 otherwise.
            var v = typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return Storage.MigrationCheck.Run(full,
                new Version(v.Major, v.Minor, v.Build), Console.WriteLine).Count == 0 ? 0 : 1;
        }
        // The enhanced client's own proof: it encodes a test picture with the ffmpeg.exe given
        // (ffprobe is taken from beside it) and checks the tracks it wrote.
        if (args.Length > 1 && args[0] == "--teb-selftest")
        {
            AttachConsole(-1);
            return Services.TwitchEnhancedClient.SelfTest(args[1], Console.WriteLine);
        }
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
