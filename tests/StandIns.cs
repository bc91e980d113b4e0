using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using FennovexStandIn;

namespace GamersTranslate.Tests
{
    /// <summary>
    /// Hosts the Fennovex stand-in in this process on a free loopback port before any test runs,
    /// points FENNOVEX_BASE_URL at it and puts the browser stand-in first on PATH, as the start
    /// script does.
    /// </summary>
    public static class StandIns
    {
        public static FennovexStandInServer Fennovex { get; } = new FennovexStandInServer();
        public static string BaseUrl { get; private set; }
        public static string StubsFolder { get; private set; }

        [ModuleInitializer]
        public static void Start()
        {
            var app = FennovexStandInServer.Build("http://127.0.0.1:0", Fennovex);
            app.StartAsync().GetAwaiter().GetResult();
            BaseUrl = app.Urls.First();
            Environment.SetEnvironmentVariable("FENNOVEX_BASE_URL", BaseUrl);

            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "xdg-open")))
            {
                folder = folder.Parent;
            }
            StubsFolder = Path.Combine(folder.FullName, "stubs");
            UseBrowser(StubsFolder);
        }

        /// <summary>
        /// Puts a folder holding an xdg-open first on PATH.
        /// </summary>
        public static void UseBrowser(string folder)
        {
            var path = Environment.GetEnvironmentVariable("PATH").Split(':').Where(p => p != StubsFolder && !p.Contains("gt-bin"));
            Environment.SetEnvironmentVariable("PATH", string.Join(':', path.Prepend(folder)));
        }

        /// <summary>
        /// Puts a test's own browser first on PATH: a shell script run with the address as $1.
        /// </summary>
        public static void UseBrowserScript(string script) => UseProgram("xdg-open", script);

        /// <summary>
        /// Puts a program that records its arguments, one per line, first on PATH; returns the
        /// file they are recorded in.
        /// </summary>
        public static string RecordProgram(string name)
        {
            var record = Path.GetTempFileName();
            UseProgram(name, $"printf '%s\\n' \"$@\" >> {record}");
            return record;
        }

        private static void UseProgram(string name, string script)
        {
            var folder = Directory.CreateTempSubdirectory("gt-bin").FullName;
            var file = Path.Combine(folder, name);
            File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        }
    }
}
