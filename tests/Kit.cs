using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PcCleaner.Tests
{
    /// <summary>
    /// What the tests share: fresh folders, the CLI as the program runs it, the stand-in servers.
    /// tests/run.sh starts the runner with a HOME, TMPDIR and Mono registry of its own.
    /// </summary>
    internal static class Kit
    {
        internal static string Top
        {
            get
            {
                string t = Environment.GetEnvironmentVariable("SYMERIA_TOP");
                if (!string.IsNullOrEmpty(t)) return t;
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (d != null && !File.Exists(Path.Combine(d, "build.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>A new empty folder under TMPDIR.</summary>
        internal static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "t-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs one CLI command through Program's entry (--cli ...) and returns its report.</summary>
        internal static string Cli(params string[] args)
        {
            string outFile = Path.Combine(NewDir(), "out.txt");
            string[] all = new string[args.Length + 3];
            all[0] = "--cli";
            Array.Copy(args, 0, all, 1, args.Length);
            all[all.Length - 2] = "--out";
            all[all.Length - 1] = outFile;
            Assert0(PcCleaner.Cli.Run(all));
            return File.ReadAllText(outFile);
        }

        static void Assert0(int rc) { if (rc != 0) throw new Exception("Cli.Run returned " + rc); }

        static Process _site, _lhm;
        internal static string SiteData;

        /// <summary>Starts the site stand-in once and points settings.ini server= at it.</summary>
        internal static string StartSite()
        {
            if (_site == null)
            {
                int port = FreePort();
                SiteData = NewDir();
                _site = StartPy("site_server.py", port + " " + SiteData);
                WaitPort(port);
                Config.SetValue("server", "http://127.0.0.1:" + port);
            }
            return SiteData;
        }

        /// <summary>Starts LibreHardwareMonitor's stand-in on 127.0.0.1:8085 unless one answers there.</summary>
        internal static void StartLhm()
        {
            if (_lhm == null && !Listening(8085)) { _lhm = StartPy("lhm_server.py", "8085"); WaitPort(8085); }
        }

        internal static Process StartPy(string script, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Top, "stubs", script) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process p = Process.Start(psi);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            EventHandler stop = (s, e) => { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            return p;
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try { using (TcpClient c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch { return false; }
        }

        internal static void WaitPort(int port)
        {
            for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
        }

        /// <summary>Runs the action on a thread of its own (STA), as the window's thread, and rethrows.</summary>
        internal static void OnUi(Action a)
        {
            Exception err = null;
            Thread t = new Thread(() => { try { a(); } catch (Exception ex) { err = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (err != null) throw new Exception("UI thread failed", err);
        }
    }
}
