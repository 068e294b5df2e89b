using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

// The program's runs share the phone page's port and the pty names: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeRio.Tests
{
    /// <summary>
    /// Runs the built program under Mono as a user would, in a data folder and a registry store of
    /// its own, with the stand-in adapter registered. Keys reach the console tools through a pty
    /// (script), since they read the keyboard.
    /// </summary>
    public sealed class App : IDisposable
    {
        public readonly string ExeDir, Data, Registry;

        public App()
        {
            string root = Root();
            ExeDir = Path.Combine(root, "bin", Config, "net48");
            string tmp = Path.Combine(Path.GetTempPath(), "zenderio-test-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(tmp, "local");
            Registry = Path.Combine(tmp, "registry");
            Directory.CreateDirectory(Path.Combine(Data, "RPM Tuner Log"));
            var p = Process.Start(new ProcessStartInfo("sh", Path.Combine(root, "stubs", "register-adapter.sh") + " " + ExeDir + " " + Registry) { UseShellExecute = false, RedirectStandardOutput = true });
            p.WaitForExit();
        }

#if DEBUG
        private const string Config = "Debug";
#else
        private const string Config = "Release";
#endif

        /// <summary>The repository's root: where this file was built from, two folders up.</summary>
        public static string Root([CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));
        }

        /// <summary>A port nothing on this machine listens on just now.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Lists a serial port in the registry store, as Windows lists a USB adapter that is plugged in.</summary>
        public void ListPort(string port)
        {
            Process.Start(new ProcessStartInfo("sh", Path.Combine(Root(), "stubs", "register-port.sh") + " " + port + " " + Registry) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        }

        /// <summary>The data folder the program uses (LOCALAPPDATA/RPM Tuner Log).</summary>
        public string DataDir { get { return Path.Combine(Data, "RPM Tuner Log"); } }

        public string Settings(string lines)
        {
            string f = Path.Combine(DataDir, "settings.txt");
            File.WriteAllText(f, lines);
            return f;
        }

        /// <summary>Runs the exe with args; input is typed on a terminal when keys is true.</summary>
        public Result Run(string args, string input = null, bool keys = false, int timeoutMs = 60000, string env = null, Action<string> onLine = null)
        {
            string exe = Path.Combine(ExeDir, "ZendeRio.exe");
            var psi = keys
                ? new ProcessStartInfo("script", "-qfec \"mono " + exe + " " + args + "\" /dev/null")
                : new ProcessStartInfo("mono", exe + " " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.WorkingDirectory = DataDir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            psi.EnvironmentVariables["ZENDERIO_PROGRAM_READONLY"] = "1";
            psi.EnvironmentVariables["LOCALAPPDATA"] = Data;
            if (env != null)
                foreach (string kv in env.Split(';'))
                    psi.EnvironmentVariables[kv.Substring(0, kv.IndexOf('='))] = kv.Substring(kv.IndexOf('=') + 1);
            var output = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); if (onLine != null && e.Data != null) onLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (input != null)
                    foreach (string part in input.Split('|'))
                    {
                        if (part.StartsWith("~")) { Thread.Sleep(int.Parse(part.Substring(1))); continue; }
                        p.StandardInput.Write(part);
                        p.StandardInput.Flush();
                    }
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                p.WaitForExit();
                lock (output) return new Result { Code = p.HasExited ? p.ExitCode : -1, Output = output.ToString() };
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Path.GetDirectoryName(Data), true); } catch { }
        }

        public sealed class Result
        {
            public int Code;
            public string Output;
            public override string ToString() { return "exit " + Code + ":\n" + Output; }
        }
    }
}
