/*
 * Runs the built assembly under mono as a child process in a fresh temporary folder holding the
 * given appsettings.json. Standard output is collected line by line on a background thread into a
 * locked buffer that WaitForOutput polls. Dispose sends an empty line to standard input and falls
 * back to killing the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZebraHelper.Tests
{
    /// <summary>The built program run as users run it: mono ZebraHelper.exe in a folder of its own.</summary>
    public sealed class ProgramProcess : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zebrahelper-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public ProgramProcess(JObject settings, string winspoolFolder = null)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "appsettings.json"), settings.ToString());
            // The assembly path is quoted so a path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + typeof(PrinterModule).Assembly.Location + "\"")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (winspoolFolder != null)
            {
                start.EnvironmentVariables["WINSPOOL_DIR"] = winspoolFolder;
            }
            process = Process.Start(start);
            // OutputDataReceived fires on another thread, hence the lock shared with Output; the
            // handler is attached before reading begins so no line is missed.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Waits until the output holds every text given, or the program exits.</summary>
        public string WaitForOutput(params string[] texts)
        {
            // Polls every 50 ms for at most 200 rounds, about ten seconds, and stops early on exit
            // or once every text is present.
            for (int i = 0; i < 200 && !process.HasExited && !Array.TrueForAll(texts, Output.Contains); i++)
            {
                Thread.Sleep(50);
            }
            if (process.HasExited)
            {
                // The parameterless WaitForExit also waits for the asynchronous output reading to
                // finish, so the last lines are in the buffer.
                process.WaitForExit();
            }
            return Output;
        }

        /// <summary>Whether the program has exited, or does within five seconds.</summary>
        public bool Exited => process.WaitForExit(5000);

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine();
                // A process still running five seconds after the empty line is killed.
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
        }
    }
}
