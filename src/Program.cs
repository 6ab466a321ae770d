/*
 * Launcher entry point that starts the tool, or passes work to an instance that is already
 * running, over the local message channel. With no arguments it either starts the executable or
 * sends "-show". A four-part "-shell" call is forwarded at once. Otherwise the tool is started
 * directly or through Steam, and the launcher waits for its process. Any macro arguments are then
 * forwarded.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace MacroWin_Launcher
{
    class Program
    {
        #region Methods

        #region Private Void Methods

        static void Main(string[] args)
        {
            // Makes the relative "MacroWin.exe" paths below resolve next to the launcher, not in
            // the caller's working directory.
            Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.BaseDirectory);

            bool found = Instance.Check("MacroWin");
            if (!found)
            {
                Instance.Close();
            }

            List<string> args_list = new List<string>(args);
            if (args_list.Count == 0)
            {
                if (!found && File.Exists("MacroWin.exe"))
                {
                    Process.Start("MacroWin.exe");
                }
                if (found)
                {
                    Messenger.SendMessage("-show");
                }
                return;
            }

            // True only for exactly four arguments led by "-shell". That call is just forwarded,
            // and nothing is launched.
            if (StartShellMacros(args))
            {
                return;
            }

            bool useSteam = args_list.Contains("-steam");
            if (useSteam)
            {
                // Removed because the Steam argument string adds "-steam" itself, which keeps it
                // from appearing twice.
                args_list.Remove("-steam");
            }

            if (useSteam)
            {
                //Ensure MacroWin is running thru Steam.
                if (!found)
                {
                    //If steam logon is beeing used - wait til steam is loaded as a process.
                    if (args_list.Contains("-logon"))
                    {
                        // Polls every five seconds with no upper limit, so a logon start blocks
                        // until a Steam process exists.
                        while (Process.GetProcessesByName("Steam").Length == 0)
                        {
                            Thread.Sleep(5000);
                        }
                    }

                    Thread.Sleep(5000);

                    var args_str = "";
                    if (args_list.Contains("-steampt"))
                    {
                        // Removed so the flag only chooses the app id and is not forwarded.
                        args_list.Remove("-steampt");
                        args_str = "-silent -applaunch 2481580 -steam " + string.Join(" ", args_list.Select(QuoteArgument));
                    }
                    else
                    {
                        args_str = "-silent -applaunch 2480630 -steam " + string.Join(" ", args_list.Select(QuoteArgument));

                    }

                    // Trim drops the trailing space left by the join when no other arguments
                    // remain, as in "-silent -applaunch 2480630 -steam ".
                    Process.Start(GetSteamPath(), args_str.Trim());

                    // Waits up to about a minute until the tool's process appears, then gives it one
                    // second to start listening for messages.
                    int waits = 0;
                    // At most 300 checks of 200 ms each, about 60 seconds. After that the launcher
                    // continues even if the process never appeared.
                    while (Process.GetProcessesByName("MacroWin").Length == 0 && waits++ < 300)
                    {
                        Thread.Sleep(200);
                    }

                    Thread.Sleep(1000);
                }
            }
            else
            {
                if (!found && File.Exists("MacroWin.exe"))
                {
                    // Passes the original args, not args_list. In this branch "-steam" is absent,
                    // so the two match.
                    Process.Start("MacroWin.exe", string.Join(" ", args.Select(QuoteArgument)));

                    int waits = 0;
                    while (Process.GetProcessesByName("MacroWin").Length == 0 && waits++ < 300)
                    {
                        Thread.Sleep(200);
                    }

                    Thread.Sleep(1000);
                }
            }

            // Reached whenever no earlier return happened. This includes the case where an
            // instance was already found, so nothing was started above.
            StartMacros(args);
        }

        #endregion
        #region Private String Methods 

        static string GetSteamPath()
        {
            // Steam's stored path uses forward slashes, and these are converted to backslashes
            // before use as an executable path.
            return (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string).Replace("/", "\\");
        }

        static string QuoteArgument(string arg)
        {
            // Follows the Windows command-line quoting rules. Backslashes before a quote are
            // doubled and the quote is escaped, so a\" becomes a\\\".
            string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        #endregion

        #region Private Void Methods 

        static bool StartShellMacros(string[] args)
        {
            if (args.Length == 4 && args[0] == "-shell")
            {
                // Keeps the text after the first colon. With no colon, IndexOf gives -1, so the
                // whole argument is kept.
                var cmd_string = args[1].Substring(args[1].IndexOf(":") + 1);
                var speed_str = args[2].Substring(args[2].IndexOf(":") + 1);
                var key_str = args[3].Substring(args[3].IndexOf(":") + 1);

                Messenger.SendMessage("-shell" + "\t" + cmd_string + "\t" + speed_str + "\t" + key_str);
                return true;
            }
            return false;
        }
 
        static void StartMacros(string[] args)
        {
            // A joined string is used as a quick test only; just the arguments that start with
            // "-macro:" are actually sent.
            string info = string.Join("", args);
            if (info.Contains("-macro"))
            {
                List<string> params_list = new List<string>();

                if (args.Contains("-ignoreconditions"))
                {
                    params_list.Add("-ignoreconditions");
                }
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].StartsWith("-macro:"))
                    {
                        params_list.Add(args[i]);
                    }
                }

                // ["-macro:a", "-ignoreconditions"] sends "-ignoreconditions\t-macro:a" and exits.
                // If no argument matches, Main simply returns.
                if (params_list.Count > 0)
                {
                    Messenger.SendMessage(string.Join("\t", params_list));
                    System.Environment.Exit(0);
                }
            }            
        }

        #endregion

        #endregion
    }
}
