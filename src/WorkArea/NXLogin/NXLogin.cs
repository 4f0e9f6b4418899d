/*
 * Provides a console front end that turns command-line options into NX connection settings and
 * starts a connection. Main checks that arguments exist and calls NXOperation. NXOperation parses
 * the flags and loads settings from an XML file given with -f, or from a site default file beside
 * the program. It then lets command-line values override those settings and hands everything to
 * ClientConnection.Run. RunTestConnection is a separate harness with fixed settings that saves
 * them under the user profile and runs a non-persistent session.
 */
using System;
using System.IO;
using NXLoginCore;

namespace NXLogin
{
	class RunTestConnection
	{
		/// <summary>
		/// Only these five fields are set; every other field keeps the ClientConnectionSettings
		/// default.
		/// </summary>
		static ClientConnectionSettings GetClientConnectionSettings ()
		{
			ClientConnectionSettings s = new ClientConnectionSettings ();

			s.Name = "Test Connection";
			s.RemoteHost = "testhost.example";
			s.NxDisplayNum = 5;
			s.UseLocalX11HostDisplayNotation = true;
			s.RemoteNxAgentCmd = "/usr/local/dist/NX/bin/nxagent -su -noshpix";

			return s;
		}

		/// <summary>
		/// The connection is non-persistent and has no SSH password. The last argument is the same
		/// flag that -np sets in NXOperation, and false here keeps the user's PATH in use.
		/// </summary>
		static ClientConnection GetLocalSun3TestConnection
			(ClientConnectionSettings s, string basedir) {
				ClientConnection c =
					new ClientConnection(s, basedir,
					                     SessionTypes.NonPersistent,
					                     null,
					                     false);
				return c;
		}

		/// <summary>
		/// Load, save and run each have their own try block, so a failure in one is printed and the
		/// next stage still runs. The final ReadLine keeps the console open until ENTER is pressed.
		/// </summary>
		public static void TestConnection(string[] args) {
			Console.WriteLine("Starting test connection");

			string workingCopy = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\My Documents\Visual Studio 2005\Projects\NXLogin");
			string projectHome = Path.Combine(workingCopy, "NXLoginCore");
			string myBinDir = Path.Combine(workingCopy, "staging");

			ClientConnectionSettings s = GetClientConnectionSettings();

			string testConnectionFile = Path.Combine(workingCopy, "testConnectionSettings.xml");

			ClientConnectionSettings loaded = new ClientConnectionSettings();
			try {
				if (File.Exists(testConnectionFile)) {
					loaded.Load(testConnectionFile);
				}
			} catch (Exception loadException) {
				Console.Error.WriteLine("Error: " + loadException);
			}

			try {
				// The settings are saved to the same path the load step read from, so an existing
				// file is replaced by the hard-coded settings.
				s.Save(testConnectionFile);
			} catch (Exception saveException) {
				Console.Error.WriteLine("Error: " + saveException);
			}

			// myBinDir fills the base-directory role that binDir plays in NXOperation.
			ClientConnection conn = GetLocalSun3TestConnection(s, myBinDir);
			
			try {
				conn.Run();
			} catch (Exception runex) {
				Console.Error.WriteLine("Error: " + runex);
			}

			Console.WriteLine("Finished. Press ENTER to exit.");
			Console.ReadLine();
		}
	}

	public class NXLogin
	{
		const bool testMode = false;

		const string siteDefaultConnectionSettingsFile = "default.nxlogin";
		
		/// <summary>
		/// The second usage line is indented by the program name length plus 8, the width of
		/// "Usage: ", the name and a space, so it lines up under the options.
		/// </summary>
		static void ShowUsage()
		{
			string progname = Path.GetFileName(Environment.GetCommandLineArgs() [0]);
			TextWriter ef = Console.Error;
			ef.WriteLine("Usage: " + progname + " [-v] [-a|-r|-p|-pw|-ra <cmd>|-g <w>x<h>]\n"
					+ new string(' ', progname.Length + 8) + "[-f <settings-file>|<host>:<nxdisplay#>]\n" +
			             "-v   Verbose operation\n" +
			             "-a   Connection mode: Auto-Resume (starts nxagent if no PID\n" +
			             "     file is found remotely, reconnects otherwise)\n" +
			             "-r   Connection mode: Resume (only works if a PID file is\n" +
			             "     found remotely)\n" +
			             "-p   Connection mode: Persistent (starts a new nxagent instance\n" +
			             "     that can later be reconnected to with -r)\n" +
			             "-f   Specifies an XML file that defines connection properties\n" +
			             "     (Note: the full supported set of properties is only accessible\n" +
			             "     by use of such XML files)\n" +
			             "-g   Specifies geometry of the NX window\n" +
			             "-pw  Prompt for SSH password (if not specified, it is assumed\n" +
			             "     that SSH will not need one)\n" +
			             "-np  Do not use user's PATH variable to look for tools; only use\n" +
			             "     builtin defaults and Cygwin prefix from configuration (normally,\n" +
			             "     user's PATH is appended to the builtin defaults)\n" +
			             "-ra  Specifies the full command to invoke on the remote host to\n" +
			             "     run nxagent, including any arguments like -su or -noshpix\n" +
			             "\n" +
			             "Default connection mode is: Nonpersistent (session ends with the\n" +
			             "NX connection)\n"  +
			             "(Note that this is different from the GUI client, which defaults\n" +
			             "to auto-resume)");
		}
		/// <summary>
		/// Returns the value after the option at optind and throws when the option is the last
		/// argument. Main catches the exception and exits with code 3.
		/// </summary>
		static string NextArg (string[] args, int optind) {
			if (optind + 1 >= args.Length) {
				throw new ArgumentException("Required argument missing");
			}
			return args [optind + 1];
		}

		
		static void NXOperation (string[] args)
		{
			SessionTypes sessionType = SessionTypes.NonPersistent;
			bool verbose = false;
			bool password = false;
			bool noPath = false;
			bool disableXAuth = false;
			
			string settingsFile = null;
			string host = null;
			string remoteNX3Cmd = null;
			string geometry = null;
			int optind = 0; // Current arg index
			// Options are consumed until an argument is "--" or does not start with '-'. Each
			// option is matched as a whole word, so a combined flag like -vp reaches the default
			// case and exits with code 1.
			for (;
				optind < args.Length &&
				!args [optind].Equals("--") && args [optind] [0] == '-'; optind++) {
					switch (args [optind]) {
						case "-v":
							verbose = true;
							break;
						case "-r":
							sessionType = SessionTypes.Resumable;
							break;
						case "-p":
							sessionType = SessionTypes.Persistent;
							break;
						case "-a":
							sessionType = SessionTypes.AutoResume;
							break;
						case "-pw":
							password = true;
							break;
						case "-np":
							noPath = true;
							break;
						case "-ra":
							// optind++ passes the option's own index and then moves onto its
							// value, so the loop's increment steps past the value. With -f s.xml
							// host:5, optind goes 0, 1, 2 and the loop stops at host:5.
							remoteNX3Cmd = NextArg(args, optind++);
							break;
						case "-f":
							settingsFile = NextArg(args, optind++);
							break;
						case "-g":
							geometry = NextArg(args, optind++);
							break;
						case "-ac":
							disableXAuth = true;
							break;
						default:
							ShowUsage();
							Environment.Exit(1);
							break;
					}

			}

			// Without a positional argument, a -f file is required (exit 1) and must exist (exit
			// 2). Otherwise the next argument becomes the host, and any later arguments are
			// ignored.
			if (optind >= args.Length) {
				if (settingsFile == null) {
					ShowUsage();
					Environment.Exit(1);
				} else if (! File.Exists(settingsFile)) {
					Console.Error.WriteLine("File not found");
					Environment.Exit(2);
				}
			} else {
				host = args[optind];
			}

			// The console listener is what makes the Trace.WriteLine messages below visible on
			// screen.
			if (verbose) {
				System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
			}

			// Figure out tools directory and base directory where site parameters,
			// sound files, etc are maintained
			string binDir = PathUtil.ProgramDirectory();

			ClientConnectionSettings settings = new ClientConnectionSettings();
			
			// Values from the command line are applied after this load, so they override the
			// loaded ones.
			if (settingsFile != null) {
				// The "ultimate" way to configure things
				settings.Load(settingsFile);
				System.Diagnostics.Trace.WriteLine("Connection settings loaded from " + settingsFile);
			} else {
				string defaultPath = System.IO.Path.Combine(binDir,
				                                            siteDefaultConnectionSettingsFile);
				
				if (File.Exists(defaultPath)) {
					settings.Load(defaultPath);
					System.Diagnostics.Trace.WriteLine("Site defaults loaded from " + defaultPath);
				} else {
					System.Diagnostics.Trace.WriteLine("No site defaults exist, using hard-coded connection settings defaults");
				}
				
			}
			
			// Ask for password?
			string sshpw = null;
			
			// The prompt happens if -pw was given or the loaded settings already ask for a
			// password. Setting the flag keeps the settings consistent with the password that is
			// passed on.
			if (password || settings.RemotePassword) {
				// Ask for password
				sshpw = AskPassword();
				settings.RemotePassword = true;
			}

			if (host != null) {
				// This switch-off happens only when a host is given on the command line.
				if (settings.UseBuiltinX && settings.LocalX11DisplayNum < 0) {
					// Cannot use builtin X on Unix, so switch to use of an external
					// X11 server
					settings.UseBuiltinX = false;
				}

				// "server:5" gives RemoteHost "server" and NxDisplayNum 5. A plain "server" keeps
				// the loaded display number. A non-numeric display makes Int32.Parse throw, which
				// ends in exit code 3.
				string[] hostdisp = host.Split(':');
				settings.RemoteHost = hostdisp [0];
				if (hostdisp.Length > 1) {
					settings.NxDisplayNum = Int32.Parse(hostdisp [1]);
				}
			}

			if (remoteNX3Cmd != null) {
				settings.RemoteNxAgentCmd = remoteNX3Cmd;
			}

			if (disableXAuth) {
				settings.XAuthEnabled = false;
			}

			if (geometry != null) {
				settings.NxGeometry = geometry;
			}

			ClientConnection conn = new ClientConnection(settings, binDir, sessionType,
			                                             sshpw, noPath);
			conn.Run();
		}

		/// <summary>
		/// Reads keys without echo until Enter. Backspace removes the last character, and control
		/// characters, including Enter, are never added.
		/// </summary>
		private static string AskPassword() {
			Console.Write("Password:");
			
			string sshpw = "";
			ConsoleKeyInfo c;
			
			do {
				c = Console.ReadKey(true);
				
				if (c.Key == ConsoleKey.Backspace && sshpw.Length > 0) {
					sshpw = sshpw.Substring(0, sshpw.Length - 1);
				}
				if (! Char.IsControl(c.KeyChar)) {
					sshpw += c.KeyChar;
				}
			} while (c.Key != ConsoleKey.Enter);
			
			Console.WriteLine();
			
			return sshpw;
		}
		
		/// <summary>
		/// Exit codes are 1 for missing or unknown arguments, 2 for a missing settings file and 3
		/// for any exception during the operation.
		/// </summary>
		static void Main (string[] args)
		{
			if (args.Length == 0) {
				ShowUsage();
				Environment.Exit(1);
			}

			try {
				NXOperation(args);
			} catch (Exception e) {
				Console.Error.WriteLine("Error in operation: " +e);
				Environment.Exit(3);
			}
			
		}
	}
}
