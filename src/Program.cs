/*
 * Wakes remote machines with Wake-on-LAN broadcasts and otherwise drives them over SSH by
 * launching plink.exe with a remote shell command. Main reads the command and a [USER@]address,
 * stores the user and an optional -pw password in static fields, and before each SSH action calls
 * TestConnection, which pings and then tries a plink login. For host start and restart,
 * NormalizeHost and NormalizeConfig turn a short name or a path into a remote path by counting
 * matches with find over SSH, and they accept only a single match. Remote commands are quoted for
 * the remote shell with ShellQuote and QuotePattern, then wrapped with QuoteArgument for the plink
 * command line. The action launchers start plink and return without waiting, so the remote outcome
 * is not reported.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace AliquisStartStop
{
    class Program
    {
        /// <summary>
        /// Broadcast targets for Wake-on-LAN come from the environment and fall back to the literal
        /// when the variable is unset. -wol sends one packet to each of the two.
        /// </summary>
        private static string broadIpAddr10 = Environment.GetEnvironmentVariable("ALIQUIS_BROADCAST_10") ?? "10.0.0.255";
        private static string broadIpAddr192 = Environment.GetEnvironmentVariable("ALIQUIS_BROADCAST_192") ?? "192.168.193.255";
        /// <summary>
        /// UDP destination port used by WakeOnLan for both broadcasts.
        /// </summary>
        private static int port = 11000;

        /// <summary>
        /// Defaults for the SSH login. Main overwrites them when the address has a USER@ prefix or
        /// -pw is given, and every later call reads these fields.
        /// </summary>
        private static string accountRoot = "root";
        private static string pwdRoot = "<root-password>";
        /// <summary>
        /// Relative name, so File.Exists in Halt and TestSSH looks for it in the current working
        /// directory.
        /// </summary>
        private static string connector = "plink.exe";

        /// <summary>
        /// Remote folders searched by NormalizeHost and NormalizeConfig. The trailing slash matters
        /// because names are appended to them directly.
        /// </summary>
        private static string hostsFolder = "/var/lib/aliquisd/hosts/";
        private static string configFolder = "/etc/aliquisd/autostart/";

        /// <summary>
        /// Dispatches on args[0]. Every SSH command returns early when TestConnection fails, and an
        /// unknown command, or host_start or host_restart with fewer than five arguments, prints
        /// help.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 2) 
            {
                PrintHelp();
                return;
            }

            // parse arguments
            string command = args[0];
            // For -wol this is a MAC address. For every other command it is an IP address,
            // optionally prefixed by a user.
            string sipOrMac = args[1];
            if (sipOrMac.Contains("@")) {
                string[] loginAndIp = sipOrMac.Split('@');
                accountRoot = loginAndIp[0];
                sipOrMac = loginAndIp[1];
            }
            // The scan starts after the address and the first -pw wins. For host_start and
            // host_restart, indexes 2 to 4 are HOST, CONFIG and EXT, so -pw has to follow them.
            for (int i=2; i<args.Length; i++)
            {
                if (args[i] == "-pw" && args.Length > i + 1)
                {
                    pwdRoot = args[i+1];
                    break;
                }
            }
            
            // perform action with given MAC or IP address
            if (command == "-wol")
            {
                // The packet goes to both broadcast addresses, so a machine on either subnet can
                // be reached.
                WakeOnLan(sipOrMac, broadIpAddr10, port);
                WakeOnLan(sipOrMac, broadIpAddr192, port);
            }
            else if (command == "-halt")
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                Halt(sipOrMac, accountRoot, pwdRoot);
            }
            else if (command == "-shut")
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                Shutdown(sipOrMac, accountRoot, pwdRoot);
            }
            else if (command == "-reboot")
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                Reboot(sipOrMac, accountRoot, pwdRoot);
            }
            else if (command == "-aliquis_restart")
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                AliquisRestart(sipOrMac, accountRoot, pwdRoot);
            }
            else if (command == "-host_start" && args.Length > 4)
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                // Both normalizers print their own error and return an empty string when the name
                // does not resolve to exactly one remote file. Only then is the host started.
                string host = string.Empty;
                string config = string.Empty;

                // check host file
                if ((host = NormalizeHost(args[2], sipOrMac, accountRoot, pwdRoot)) != string.Empty) {

                    // check config file
                    if ((config = NormalizeConfig(args[3], args[4].ToLower(), sipOrMac, accountRoot, pwdRoot)) != string.Empty)
                    {
                        // start aliquis
                        StartHost(sipOrMac, host, config, accountRoot, pwdRoot);
                    }
                }
            }
            else if (command == "-host_restart" && args.Length > 4)
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                // Same resolution as host_start. RestartHost then halts all running processes
                // before running the resolved host.
                string host = string.Empty;
                string config = string.Empty;

                // check host file
                if ((host = NormalizeHost(args[2], sipOrMac, accountRoot, pwdRoot)) != string.Empty)
                {

                    // check config file
                    if ((config = NormalizeConfig(args[3], args[4].ToLower(), sipOrMac, accountRoot, pwdRoot)) != string.Empty)
                    {
                        // restart aliquis
                        RestartHost(sipOrMac, host, config, accountRoot, pwdRoot);
                    }
                }
            }
            else if (command == "-host_stop")
            {
                if (!TestConnection(sipOrMac, accountRoot, pwdRoot))
                    return;

                StopHost(sipOrMac, accountRoot, pwdRoot);
            }
            else 
            {
                PrintHelp();
                return;
            }
            
        }

        private static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine("--- Aliquis4Fruit Manager ---");
            Console.WriteLine("v. 4.0.0");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("-wol MAC                                                 send a Wake on Lan magic message to NIC with MAC address");
            Console.WriteLine("-halt [USER@]IP [-pw PASSWORD]                           send a Halt command via SSH to computer with IP address");
            Console.WriteLine("-shut [USER@]IP [-pw PASSWORD]                           send a Shutdown command via SSH to computer with IP address");
            Console.WriteLine("-reboot [USER@]IP [-pw PASSWORD]                         send a reboot command via SSH to computer with IP address");
            Console.WriteLine("-host_start [USER@]IP HOST CONFIG EXT [-pw PASSWORD]     start a new Host, specifying a config file to use, on the computer with IP address");
            Console.WriteLine("-host_restart [USER@]IP HOST CONFIG EXT [-pw PASSWORD]   stop the running Host then start a new Host, specifying a config file to use, on the computer with IP address");
            Console.WriteLine("-host_stop [USER@]IP [-pw PASSWORD]                      stop the running Host on the computer with IP address");
            Console.WriteLine("-aliquis_restart [USER@]IP [-pw PASSWORD]                restart the Aliquis service (using default host and config) on the computer with IP address");
            Console.WriteLine("-help                                                    print this help");
            Console.WriteLine();
            Console.WriteLine("Arguments:");
            Console.WriteLine("HOST            The identifier of a valid Aliquis Host:");
            Console.WriteLine("                 complete path ('/var/.../apples_sorting)', filename ('apples_sorting') or fruitname ('apples') are valid as identifier.");
            Console.WriteLine("CONFIG          The identifier of a valid Aliquis Host config file:");
            Console.WriteLine("                 complete path ('/etc/.../apples_lane1.conf)', filename ('apples_lane1') or fruitname ('apples') are valid as identifier.");
            Console.WriteLine("EXT             Extension of the configuration file: .json or .conf.");
            Console.WriteLine("IP              Target machine address.");
            Console.WriteLine("USER            Target machine username.");
            Console.WriteLine("PASSWORD        Target machine password.");
            Console.WriteLine("MAC             The MAC address with bytes separated by a semicolumn or whitespace char.");
            Console.WriteLine();
            Console.WriteLine();
        }

        /// <summary>
        /// Send a Halt command via SSH to the given machine.
        /// </summary>
        private static void Halt(string ip, string user, string password)
        {
            if (!File.Exists(connector))
            {
                Console.WriteLine("ERROR: " + connector + " is missing!");
                return;
            }

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            // -t asks plink for a terminal. Both the login and the password are passed through
            // QuoteArgument, so spaces or quotes survive the Windows command line as one argument
            // each. The process is started and not awaited.
            start.Arguments = string.Format("-ssh -t {0} -pw {1} sudo halt", QuoteArgument(user + "@" + ip), QuoteArgument(password));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Shutdown the machine with given IP address.
        /// </summary>
        private static void Shutdown(string ip, string user, string password)
        {
            // Reached only after TestConnection, whose TestSSH step has already checked that the
            // connector file exists.
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            start.Arguments = string.Format("-ssh -t {0} -pw {1} sudo poweroff", QuoteArgument(user + "@" + ip), QuoteArgument(password));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Reboot the machine with given IP address.
        /// </summary>
        private static void Reboot(string ip, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            start.Arguments = string.Format("-ssh -t {0} -pw {1} sudo reboot", QuoteArgument(user + "@" + ip), QuoteArgument(password));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Restart the service on the computer with given IP address.
        /// </summary>
        private static void AliquisRestart(string ip, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            // Runs without sudo, so the account used must be allowed to restart the service
            // directly.
            start.Arguments = string.Format("-ssh -t {0} -pw {1} service aliquisd restart", QuoteArgument(user + "@" + ip), QuoteArgument(password));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Start a new Host on computer with given IP address.
        /// </summary>
        /// <param name="host">host absolute path</param>
        /// <param name="config">config absolute path</param>
        private static void StartHost(string ip, string host, string config, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            // The host path is fully single-quoted. The config goes through QuotePattern so that a
            // "*" left by NormalizeConfig is expanded by the remote shell. The whole remote
            // command then becomes a single quoted plink argument.
            string remote = "aliquisctl host run " + ShellQuote(host) + " " + QuotePattern(config);
            start.Arguments = string.Format("-ssh -t {0} -pw {1} {2}", QuoteArgument(user + "@" + ip), QuoteArgument(password), QuoteArgument(remote));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        private static void RestartHost(string ip, string host, string config, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            // The ";" makes the run step execute whatever the exit status of the halt step is.
            string remote = "aliquisctl proc halt ALL ; aliquisctl host run " + ShellQuote(host) + " " + QuotePattern(config);
            start.Arguments = string.Format("-ssh -t {0} -pw {1} {2}", QuoteArgument(user + "@" + ip), QuoteArgument(password), QuoteArgument(remote));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Stop the running Host on computer with given IP address.
        /// </summary>
        private static void StopHost(string ip, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            string remote = "aliquisctl proc halt ALL";
            start.Arguments = string.Format("-ssh -t {0} -pw {1} {2}", QuoteArgument(user + "@" + ip), QuoteArgument(password), QuoteArgument(remote));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        /// <summary>
        /// Send a Wake on Lan message to the given MAC address.
        /// </summary>
        private static void WakeOnLan(string mac, string broadcastIp, int port)
        {
            // Only colons and spaces are removed. The rest must be exactly twelve hex digits,
            // because Substring throws for a shorter string and byte.Parse throws for non-hex
            // characters.
            mac = mac.Replace(":", "");
            mac = mac.Replace(" ", "");

            using Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.EnableBroadcast = true;
            IPAddress broadcast = IPAddress.Parse(broadcastIp);

            IPEndPoint ep = new IPEndPoint(broadcast, port);

            int i = 0;
            // The magic packet is 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC, which
            // is 102 bytes. The remaining bytes of the 1024-byte buffer stay zero and are sent
            // too.
            byte[] packet = new byte[1024];
            for (int x = 0; x < 6; x++)
                packet[i++] = 0xFF;
            for (int x = 0; x < 16; x++)
            {
                // y restarts at 0 for every copy. For "001122334455", each pass writes 0x00, 0x11,
                // 0x22, 0x33, 0x44, 0x55.
                int y = 0;
                for (int z = 0; z < 6; z++)
                {
                    packet[i++] = byte.Parse(mac.Substring(y, 2), System.Globalization.NumberStyles.HexNumber);
                    y += 2;
                }
            }
            s.SendTo(packet, ep);
        }

        /// <summary>
        /// Returns a host path relative to hostsFolder, or an absolute one, or an empty string when
        /// the argument is empty or does not resolve to exactly one file.
        /// </summary>
        private static string NormalizeHost(string arg, string ip, string user, string password)
        {
            string host = string.Empty;

            if (!string.IsNullOrEmpty(arg)) {

                // Built from the whole argument. For "apples" this gives "apples_sorting", which
                // the last search uses as both the folder and the file name.
                string hostFolder = arg + "_sorting";
                string workfolder = Path.GetDirectoryName(arg);
                string file = Path.GetFileName(arg);
                string fruitname = Path.GetFileName(workfolder);
                // Converts backslashes back to forward slashes for the remote path. The directory
                // name is "" for a bare name like "apples", and the first search then runs find
                // with no path.
                workfolder = workfolder.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                int found = 0;
                // With a full path such as ".../hosts/apples_sorting/apples_sorting", a match
                // gives "apples_sorting/apples_sorting", the parent folder name plus the file.
                if ((found = SearchForFile(ip, workfolder, file, user, password)) == 1)
                {
                    // use the given path
                    host = fruitname + "/" + file;
                }
                else if ((found = SearchForFile(ip, hostsFolder, arg, user, password)) == 1)
                {
                    // hostsFolder + host
                    host = hostsFolder + arg;
                }
                else if ((found = SearchForFile(ip, hostsFolder + arg + Path.AltDirectorySeparatorChar, arg, user, password)) == 1)
                {
                    // hostsFolder + host + / + host
                    host = arg + "/" + arg;
                }
                else if ((found = SearchForFile(ip, hostsFolder + hostFolder, hostFolder, user, password)) == 1)
                {
                    // hostsFolder + host + _sorting
                    host = hostFolder + "/" + hostFolder;
                }
                else if(found>1)
                {
                    // more than one found
                    Console.WriteLine();
                    Console.WriteLine("ERROR: too many host with " + arg + " found.");
                    Console.WriteLine();
                } 
                else 
                {
                    // not found
                    Console.WriteLine();
                    Console.WriteLine("ERROR: no host with " + arg + " found.");
                    Console.WriteLine();
                }
            }

            return host;
        }

        /// <summary>
        /// Expects ext with its leading dot, for example ".conf", because it is compared with
        /// Path.GetExtension and appended as it is.
        /// </summary>
        private static string NormalizeConfig(string arg, string ext, string ip, string user, string password)
        {
            string config = string.Empty;

            if (!string.IsNullOrEmpty(arg))
            {
                string workfolder = Path.GetDirectoryName(arg).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string file = Path.GetFileName(arg);
                // The extension is compared without case, as ext has already been lowercased by
                // the caller. So APPLES.CONF with ext .conf is kept as it is.
                if (!string.Equals(Path.GetExtension(file), ext, StringComparison.OrdinalIgnoreCase))
                {
                    file = file + ext;
                }

                int found = 0;
                // For "apples_lane1" with ".conf", the chain tries the given folder with
                // "apples_lane1.conf", then configFolder with "apples_lane1", then
                // "apples_lane1.conf", then the pattern "apples_lane1*.conf".
                if ((found = SearchForFile(ip, workfolder, file, user, password)) == 1)
                {
                    // use the given path
                    config = workfolder + "/" + file;
                }
                else if ((found = SearchForFile(ip, configFolder, arg, user, password)) == 1)
                {
                    // configFolder + config
                    config = configFolder + arg;
                }
                else if ((found = SearchForFile(ip, configFolder, arg + ext, user, password)) == 1)
                {
                    // configFolder + config + extension
                    config = configFolder + arg + ext;
                }
                else if ((found = SearchForFile(ip, configFolder, arg + "*" + ext, user, password)) == 1)
                {
                    // configFolder + config + wildcard + extension
                    config = configFolder + arg + "*" + ext;
                }
                else if(found >1)
                {
                    // more than one found
                    Console.WriteLine();
                    Console.WriteLine("ERROR: too many config with " + arg + " found.");
                    Console.WriteLine();
                }
                else 
                {
                    // not found
                    Console.WriteLine();
                    Console.WriteLine("ERROR: no config with " + arg + " found.");
                    Console.WriteLine();
                }
            }
            
            return config;
        }

        /// <summary>
        /// Test connection with given IP address.
        /// </summary>
        /// <returns>True if machine with IP is online and SSH is enable, otherwise False.</returns>
        private static bool TestConnection(string ip, string username, string password)
        {
            // Short-circuits, so no plink login is tried when the ping fails.
            return PingTheIp(ip)
                && TestSSH(ip, username, password);
        }

        /// <summary>
        /// Ping the given IP address.
        /// </summary>
        private static bool PingTheIp(string ip)
        {
            bool success = false;
            Ping p = new Ping();
            try
            {
                // Only PingException is caught. A reply with any status other than Success, such
                // as a timeout, ends in the error message below instead.
                PingReply reply = p.Send(ip);
                success = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                Console.WriteLine("ERROR: cannot ping " + ip + " address.");
                Console.WriteLine();
                return false;
            }

            if (!success)
            {
                Console.WriteLine();
                Console.WriteLine("ERROR: cannot ping " + ip + " address.");
                Console.WriteLine();
            }

            return success;
        }
        private static bool TestSSH(string ip, string user, string password)
        {
            if (!File.Exists(connector))
            {
                Console.WriteLine("ERROR: " + connector + " is missing!");
                return false;
            }
            
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = "cmd.exe";
            // This goes through cmd.exe so that "y" is piped in, which answers a host-key prompt
            // from plink. A non-zero exit code means the SSH login failed.
            start.Arguments = string.Format("/c echo y | plink.exe -ssh {1} -l {0} -pw {2} exit", QuoteArgument(user), QuoteArgument(ip), QuoteArgument(password));
            start.RedirectStandardInput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process checker = Process.Start(start);
            checker.WaitForExit();

            return checker.ExitCode == 0;
        }

        /// <summary>
        /// Returns how many regular files directly under path match the name case-insensitively, or
        /// -1 when the output is not a number.
        /// </summary>
        private static int SearchForFile(string ip, string path, string file, string user, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = connector;
            // Both path and name are single-quoted, so the remote shell does not expand a "*" in
            // them. find applies it as a pattern through -iname instead.
            string remote = string.Format("find {0} -maxdepth 1 -type f -iname {1} | wc -l",
                string.IsNullOrEmpty(path) ? string.Empty : ShellQuote(path), ShellQuote(file));
            start.Arguments = string.Format("-ssh -t {0} -pw {1} {2}", QuoteArgument(user + "@" + ip), QuoteArgument(password), QuoteArgument(remote));
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;

            Process checker = Process.Start(start);
            checker.WaitForExit();

            // int.TryParse allows the trailing newline from wc, so "1\n" parses to 1. Any extra
            // output, such as a login banner, makes it fail.
            string output = checker.StandardOutput.ReadToEnd();
            int result = 0;
            if (int.TryParse(output, out result))
                return result;
            else
                return -1;
        }

        private static string ShellQuote(string value)
        {
            // POSIX single quoting, where each inner quote closes the string, adds an escaped
            // quote and reopens. For example, it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private static string QuotePattern(string value)
        {
            // Quotes the pieces between asterisks and joins them with bare "*" so the remote shell
            // can still glob. For example, apples*.conf becomes 'apples'*'.conf'.
            return string.Join("*", Array.ConvertAll(value.Split('*'), ShellQuote));
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. A backslash is literal unless
        /// it comes before a double quote, so backslashes are counted and written out only when the
        /// next character shows how.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them. C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
