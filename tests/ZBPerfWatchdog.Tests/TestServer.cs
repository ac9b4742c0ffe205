/*
 * TestServer lays out a fresh temp folder the way the framework expects: Rocket.exe and Game.dll
 * at the top, both plugins under Plugins, and 0Harmony under Libraries. It then starts that folder
 * under mono with standard input and output redirected. An asynchronous handler appends each
 * output line to a list under its lock and pulses waiters. WaitFor scans that list from a cursor,
 * and Send writes commands. Shutdown ends input and collects every line, while Dispose kills a
 * process that is still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZBPerfWatchdog.Tests
{
    /// <summary>
    /// The server stand-in in a folder of its own with the watchdog and the test plugin (BusyPlugin),
    /// run under mono; console lines go in, log lines come out.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// A one-second heartbeat instead of the default 60 lets the tests see heartbeats within
        /// their waits.
        /// </summary>
        public const string FastHeartbeat =
            "<ZBPerfWatchdogConfiguration><SpikeThresholdMs>100</SpikeThresholdMs><HeartbeatIntervalSeconds>1</HeartbeatIntervalSeconds></ZBPerfWatchdogConfiguration>";

        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process process;
        private readonly List<string> lines = new();
        /// <summary>
        /// WaitFor reads on from the line after its last match.
        /// </summary>
        private int next;

        public TestServer(string configuration = FastHeartbeat)
        {
            // A new GUID per server keeps each run's Plugins and configuration apart from every
            // other.
            Folder = Path.Combine(Path.GetTempPath(), "zbpw-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(Folder, "Plugins");
            Directory.CreateDirectory(Path.Combine(plugins, "ZBPerfWatchdog"));
            Directory.CreateDirectory(Path.Combine(Folder, "Libraries"));
            File.Copy(Path.Combine(Bin, "Rocket.exe"), Path.Combine(Folder, "Rocket.exe"));
            File.Copy(Path.Combine(Bin, "Game.dll"), Path.Combine(Folder, "Game.dll"));
            File.Copy(Path.Combine(Bin, "ZBPerfWatchdog.dll"), Path.Combine(plugins, "ZBPerfWatchdog.dll"));
            File.Copy(Path.Combine(Bin, "BusyPlugin.dll"), Path.Combine(plugins, "BusyPlugin.dll"));
            // Harmony goes under Libraries, where the plugin manager's resolver looks up an
            // assembly by name when a plugin needs it.
            File.Copy(Path.Combine(Bin, "0Harmony.dll"), Path.Combine(Folder, "Libraries", "0Harmony.dll"));
            // With null, no file is written, so the plugin's configuration asset has to create one
            // with defaults.
            if (configuration != null)
            {
                File.WriteAllText(ConfigurationFile, configuration);
            }
            process = Process.Start(new ProcessStartInfo("mono", "Rocket.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The handler is attached before BeginOutputReadLine so the first lines are not lost;
            // a null Data marks the end of the stream and is stored as a line.
            process.OutputDataReceived += (sender, args) =>
            {
                lock (lines)
                {
                    lines.Add(args.Data ?? "(end of output)");
                    // PulseAll wakes any WaitFor blocked in Monitor.Wait so it can scan the new
                    // line.
                    Monitor.PulseAll(lines);
                }
            };
            process.BeginOutputReadLine();
        }

        public string Folder { get; }

        public string ConfigurationFile => Path.Combine(Folder, "Plugins", "ZBPerfWatchdog", "ZBPerfWatchdog.configuration.xml");

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// The next line that contains `text`.
        /// </summary>
        public string WaitFor(string text, int seconds = 30)
        {
            // The deadline is fixed once, so however many wakeups occur, the wait ends after the
            // given seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    // The cursor stays past lines already checked, and the post-increment on a
                    // match means the same line is never returned twice, e.g. two
                    // WaitFor("HEARTBEAT |") calls need two heartbeats.
                    for (; next < lines.Count; next++)
                    {
                        if (lines[next].Contains(text))
                        {
                            return lines[next++];
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    // Once time is up, the assertion fails with the whole log so far.
                    Assert.True(left > TimeSpan.Zero, $"No line with '{text}' in:\n{string.Join("\n", lines)}");
                    // Monitor.Wait releases the lock while blocked and returns on a pulse or a
                    // timeout; the loop then rescans and rechecks the deadline.
                    Monitor.Wait(lines, left);
                }
            }
        }

        /// <summary>
        /// Ends the input, which shuts the server down, and returns every line it wrote.
        /// </summary>
        public List<string> Shutdown()
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(30000), "the server did not exit");
            // The parameterless WaitForExit also waits until redirected output has been fully
            // handled, so the copied list holds the final lines.
            process.WaitForExit();
            lock (lines)
            {
                return new List<string>(lines);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.Dispose();
            // The recursive delete removes the copied binaries, the configuration and anything the
            // server wrote.
            Directory.Delete(Folder, true);
        }
    }
}
