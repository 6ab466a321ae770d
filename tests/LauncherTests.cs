using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MacroWin_Launcher.Tests
{
    /// <summary>
    /// Runs the launcher as the program does. Every case uses the loopback port or the lock file, so
    /// they stay in this one class, which xunit runs one case at a time.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        #region Variables

        static readonly string lockFile = Path.GetTempPath() + "77979911411187105110.lock";
        // The copy beside the tests has no MacroWin.exe beside it; the launcher's own build folder
        // holds the stand-ins.
        static readonly string testedExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MacroWin_Launcher.exe");
        static readonly string launcherExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48/MacroWin_Launcher.exe"));

        TcpListener listener;
        // What the launcher and the stand-ins it started print, line by line.
        readonly ConcurrentQueue<string> printed = new ConcurrentQueue<string>();

        #endregion

        #region Tests

        [Fact]
        public void NoArgumentsStartsTheTool()
        {
            Run(launcherExe, "");
            WaitFor(() => Process.GetProcessesByName("MacroWin").Length > 0);
        }

        [Fact]
        public void NoArgumentsWhileTheToolRunsSendsShow()
        {
            Listen();
            // In-process, because Mono enforces FileShare only inside one process.
            using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                AppDomain.CurrentDomain.ExecuteAssembly(testedExe, new string[0]);
            }
            Assert.Equal("-show", Receive());
        }

        [Fact]
        public void ShellRequestSendsTheTextAfterEachFirstColon()
        {
            Listen();
            Run(testedExe, "-shell cmd:open:file speed:2 key:F5");
            Assert.Equal("-shell\topen:file\t2\tF5", Receive());
        }

        [Fact]
        public void ShellRequestWithAPartMissingSendsNothing()
        {
            Listen();
            Assert.Equal(0, Run(testedExe, "-shell cmd:x speed:1").ExitCode);
            Assert.False(listener.Pending());
        }

        [Fact]
        public void MacrosAreSentAfterTheFlagInTheirOrder()
        {
            Listen();
            Assert.Equal(0, Run(testedExe, "-macro:A x -ignoreconditions -macro:B").ExitCode);
            Assert.Equal("-ignoreconditions\t-macro:A\t-macro:B", Receive());
        }

        [Fact]
        public void MacrosStartTheToolWithTheSameArguments()
        {
            Assert.Equal(0, Run(launcherExe, "-ignoreconditions \"-macro:My Macro\" \"a \\\"b\\\"\\\\\"").ExitCode);
            WaitFor(() => printed.Count == 4);
            Assert.Equal(new[] { "arg: [-ignoreconditions]", "arg: [-macro:My Macro]", "arg: [a \"b\"\\]", "message: -ignoreconditions\t-macro:My Macro" }, printed);
        }

        [Fact]
        public void SteamLaunchesTheToolAndTheMacrosFollow()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", Path.Combine(Path.GetDirectoryName(launcherExe), "Steam.exe"));
            Assert.Equal(0, Run(launcherExe, "-steam -steampt -macro:A").ExitCode);
            WaitFor(() => printed.Count == 4);
            Assert.Equal(new[] { "applaunch: 2481580", "arg: [-steam]", "arg: [-macro:A]", "message: -macro:A" }, printed);
        }

        [Fact]
        public void CheckFindsTheToolOnlyWhileItsLockIsHeld()
        {
            Assert.False(Instance.Check("MacroWin"));
            Assert.False(File.Exists(lockFile));
            using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(Instance.Check("MacroWin"));
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs the launcher in a mono process of its own, since forwarding macros ends the process.
        /// </summary>
        Process Run(string exe, string arguments)
        {
            Process launcher = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true } };
            launcher.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Enqueue(e.Data); };
            launcher.Start();
            launcher.BeginOutputReadLine();
            Assert.True(launcher.WaitForExit(60000));
            return launcher;
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        void Listen()
        {
            listener = new TcpListener(IPAddress.Loopback, 24442);
            listener.Start();
        }

        /// <summary>
        /// Reads the one message the launcher has already sent; it ends when the connection closes.
        /// </summary>
        string Receive()
        {
            Assert.True(listener.Pending());
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Frees the port and stops the tool's stand-ins that a case started, by their process ids.
        /// </summary>
        public void Dispose()
        {
            listener?.Stop();
            foreach (Process tool in Process.GetProcessesByName("MacroWin"))
            {
                tool.Kill();
            }
            // Mono can't wait for a process that it didn't start itself, so the list is watched.
            WaitFor(() => Process.GetProcessesByName("MacroWin").Length == 0);
        }

        #endregion
    }
}
