/*
 * Runs the built AliquisStartStop program as a separate process and checks what it, and the
 * programs in the stubs folder it calls, print. The constructor gives each test an empty host file
 * and config file under /var/lib/aliquisd and /etc/aliquisd, and Dispose removes them, so the
 * tests need write access there. Run returns standard output followed by standard error, and the
 * tests search that text for command lines or error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace AliquisStartStop.Tests
{
    // The target stand-in is this machine, so the tests lay the Host and config files in its own folders.
    // All tests are in this one class, which xunit runs one test at a time.
    public class ProgramTests : IDisposable
    {
        private const string HostFile = "/var/lib/aliquisd/hosts/apples_sorting/apples_sorting";
        private const string ConfigFile = "/etc/aliquisd/autostart/apples_lane1.conf";
        private const string SecondConfigFile = "/etc/aliquisd/autostart/apples_lane2.conf";
        /// <summary>
        /// The host is given relative to the hosts folder, while the config is given by its full
        /// path.
        /// </summary>
        private const string RunLine = "aliquisctl host run apples_sorting/apples_sorting " + ConfigFile;

        /// <summary>
        /// Found once, when the class is first used, and shared by every test and by Run's PATH.
        /// </summary>
        private static readonly string Stubs = FindStubs();

        public ProgramTests()
        {
            foreach (string file in new[] { HostFile, ConfigFile })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
        }

        public void Dispose()
        {
            File.Delete(ConfigFile);
            File.Delete(SecondConfigFile);
            // Deleting the apples_sorting folder recursively also removes the host file inside it.
            Directory.Delete(Path.GetDirectoryName(HostFile), true);
        }

        [Theory]
        [InlineData("-halt", "halt")]
        [InlineData("-shut", "poweroff")]
        [InlineData("-reboot", "reboot")]
        [InlineData("-aliquis_restart", "service aliquisd restart")]
        public void SshCommandReachesTarget(string command, string expected)
        {
            // The trailing newline means the match must end a printed line, so output where the
            // expected word is followed by more text on that line does not pass.
            Assert.Contains(expected + "\n", Run(Stubs, command, "root@127.0.0.1", "-pw", "secret"));
        }

        [Fact]
        public void HostStartFindsHostAndConfigByFruitName()
        {
            Assert.Contains(RunLine, Run(Stubs, "-host_start", "root@127.0.0.1", "apples", "apples", ".conf"));
        }

        [Fact]
        public void HostRestartHaltsThenRuns()
        {
            string output = Run(Stubs, "-host_restart", "root@127.0.0.1", "apples", "apples", ".conf");
            int halt = output.IndexOf("aliquisctl proc halt ALL");
            Assert.True(halt >= 0, output);
            // The run line must appear after the halt, not just somewhere in the output.
            Assert.True(output.IndexOf(RunLine) > halt, output);
        }

        [Fact]
        public void HostStopHaltsAll()
        {
            string output = Run(Stubs, "-host_stop", "root@127.0.0.1");
            Assert.Contains("aliquisctl proc halt ALL", output);
            Assert.DoesNotContain("host run", output);
        }

        [Fact]
        public void WakeOnLanSendsMagicPacketToBothAddresses()
        {
            using UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Any, 11000));
            // If no datagram arrives within 10000 ms, Receive throws and the test fails instead of
            // hanging.
            listener.Client.ReceiveTimeout = 10000;
            Run(Stubs, "-wol", "00:11:22:33:44:55");

            byte[] mac = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
            byte[] expected = new byte[1024];
            // This builds 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC, which is 102
            // bytes. The remaining 922 bytes of the 1024-byte array stay zero, so the datagram
            // must be exactly 1024 bytes long.
            Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)).ToArray().CopyTo(expected, 0);
            IPEndPoint from = null;
            Assert.Equal(expected, listener.Receive(ref from));
            // A second identical datagram is expected because Run points both broadcast variables
            // at loopback addresses, and the listener is bound to all addresses.
            Assert.Equal(expected, listener.Receive(ref from));
        }

        [Theory]
        [InlineData("-halt")]
        [InlineData("-frobnicate", "root@127.0.0.1")]
        public void HelpForTooFewArgumentsOrUnknownCommand(params string[] args)
        {
            Assert.Contains("-host_stop [USER@]IP [-pw PASSWORD]", Run(Stubs, args));
        }

        [Fact]
        public void ErrorPaths()
        {
            string empty = Directory.CreateTempSubdirectory().FullName;
            // The stubs stay on PATH, so the expected error shows that the lookup depends on the
            // working folder.
            Assert.Contains("ERROR: plink.exe is missing!", Run(empty, "-shut", "root@127.0.0.1"));
            // A non-recursive delete only succeeds if the program left nothing in the folder.
            Directory.Delete(empty);

            string denied = Run(Stubs, "-host_start", "nosuchuser@127.0.0.1", "apples", "apples", ".conf");
            // Exactly one match shows the program stops after the first refused login, and no host
            // search follows.
            Assert.Single(Regex.Matches(denied, "Access denied"));
            Assert.DoesNotContain("no host with", denied);

            Assert.Contains("ERROR: no host with pears found.", Run(Stubs, "-host_start", "root@127.0.0.1", "pears", "apples", ".conf"));

            // A second config name that also contains apples makes the config match ambiguous, so
            // no run command may be sent.
            File.WriteAllText(SecondConfigFile, "");
            string tooMany = Run(Stubs, "-host_start", "root@127.0.0.1", "apples", "apples", ".conf");
            Assert.Contains("ERROR: too many config with apples found.", tooMany);
            Assert.DoesNotContain("host run", tooMany);
        }

        // Starts the built program in the given folder with the stubs first on PATH, as a user would, and
        // returns all that it and the processes it starts print, once they have all closed their output.
        private static string Run(string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AliquisStartStop.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.WorkingDirectory = folder;
            // The colon separator assumes Unix-style PATH.
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["ALIQUIS_BROADCAST_10"] = "127.255.255.255";
            start.Environment["ALIQUIS_BROADCAST_192"] = "127.0.0.1";
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using Process process = Process.Start(start);
            // Standard error is read in the background while standard output is read here, so
            // neither pipe can fill and block the child process.
            var error = process.StandardError.ReadToEndAsync();
            // ReadToEnd returns only once every process holding the pipe has closed it, including
            // processes the program started.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }

        private static string FindStubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until some ancestor contains a stubs folder.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
