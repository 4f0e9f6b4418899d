/*
 * Runs one NX session from start to finish. Run works out the local DISPLAY and may start a local
 * XWin server. It then runs a shell script on the remote host through ssh, or through sshpass when
 * a password is given. The script either starts nxagent in the background and saves its PID in a
 * per-display file, or sends that PID a HUP. Once ssh succeeds, nxproxy is run against the agent's
 * display and waited on. Every executable is resolved by FindTool, and any XWin started is killed
 * on the way out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace NXLoginCore
{
	// One NX session: ssh starts or resumes nxagent on the remote host,
	// then the local nxproxy shows it on the local X display
	public class ClientConnection
	{
		ClientConnectionSettings settings;
		string binDir;
		SessionTypes sessionType;
		string sshPassword;
		bool noPath;

		public ClientConnection(ClientConnectionSettings settings, string binDir, SessionTypes sessionType,
		                        string sshPassword, bool noPath) {
			this.settings = settings;
			this.binDir = binDir;
			this.sessionType = sessionType;
			this.sshPassword = sshPassword;
			this.noPath = noPath;
		}

		// Looks in the program folder, the Cygwin prefix, then the user's PATH
		string FindTool(string name) {
			List<string> dirs = new List<string> { binDir, Path.Combine(settings.CygwinPrefix, "bin") };
			if (! noPath) {
				// With noPath set, only binDir and the Cygwin bin folder are searched.
				dirs.AddRange(Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator));
			}
			foreach (string dir in dirs) {
				// The bare name is tried before the ".exe" name, so the same lookup works with or
				// without that extension.
				foreach (string file in new string[] { name, name + ".exe" }) {
					if (File.Exists(Path.Combine(dir, file))) {
						return Path.Combine(dir, file);
					}
				}
			}
			throw new FileNotFoundException("Tool not found: " + name);
		}

		/// <summary>
		/// A null envName leaves the inherited environment untouched. Each ArgumentList entry
		/// reaches the tool as one argument, with no quoting needed. The traced line only joins the
		/// arguments with spaces.
		/// </summary>
		Process Start(string envName, string envValue, string tool, params string[] args) {
			ProcessStartInfo psi = new ProcessStartInfo(FindTool(tool));
			foreach (string arg in args) {
				psi.ArgumentList.Add(arg);
			}
			if (envName != null) {
				psi.Environment[envName] = envValue;
			}
			Trace.WriteLine(psi.FileName + " " + String.Join(" ", args));
			return Process.Start(psi);
		}

		// Returns when the session's window is gone
		public void Run() {
			int n = settings.NxDisplayNum;
			string display = Environment.GetEnvironmentVariable("DISPLAY");
			// A negative number keeps the inherited DISPLAY; 0 gives "localhost:0" with host
			// notation, or ":0" without it.
			if (settings.LocalX11DisplayNum >= 0) {
				display = (settings.UseLocalX11HostDisplayNotation ? "localhost:" : ":") + settings.LocalX11DisplayNum;
			}
			Process xserver = null;
			try {
				if (settings.UseBuiltinX) {
					xserver = settings.XAuthEnabled ? Start(null, null, "XWin", ":" + settings.LocalX11DisplayNum)
						: Start(null, null, "XWin", ":" + settings.LocalX11DisplayNum, "-ac");
				}

				// The path is relative, so it is resolved in the remote command's working
				// directory; there is one file per NX display number.
				string pidFile = ".nxlogin-" + n + ".pid";
				// For n=51, NonPersistent and geometry 800x600 this gives
				// "DISPLAY=nx/nx,link=lan,listen=4051:51 nxagent -nopersistent -geometry 800x600
				// :51 </dev/null >/dev/null 2>&1 & echo $! >.nxlogin-51.pid". The redirections let
				// ssh return while the agent keeps running.
				string start = "DISPLAY=nx/nx,link=lan,listen=" + (4000 + n) + ":" + n + " " + settings.RemoteNxAgentCmd
					+ (sessionType == SessionTypes.NonPersistent ? " -nopersistent" : "")
					+ (settings.NxGeometry != null ? " -geometry " + settings.NxGeometry : "")
					+ " :" + n + " </dev/null >/dev/null 2>&1 & echo $! >" + pidFile;
				// If the PID file is missing, cat fails, kill gets no PID and the script exits
				// nonzero.
				string resume = "kill -HUP $(cat " + pidFile + ")";
				// AutoResume hides the resume error and starts a new agent only when the resume
				// fails; Persistent starts one without -nopersistent.
				string script = sessionType == SessionTypes.Resumable ? resume
					: sessionType == SessionTypes.AutoResume ? resume + " 2>/dev/null || { " + start + "; }"
					: start;

				// The password travels in SSHPASS for sshpass -e, not in the arguments or the
				// trace.
				Process ssh = sshPassword != null
					? Start("SSHPASS", sshPassword, "sshpass", "-e", FindTool("ssh"), settings.RemoteHost, script)
					: Start(null, null, "ssh", settings.RemoteHost, script);
				ssh.WaitForExit();
				// On failure nxproxy is never started, but the finally block still stops XWin.
				if (ssh.ExitCode != 0) {
					throw new Exception("Remote command failed (exit code " + ssh.ExitCode + ")");
				}

				// IndexOf returns -1 when there is no '@', so "me@box" gives "box" and "box" stays
				// "box".
				string host = settings.RemoteHost.Substring(settings.RemoteHost.IndexOf('@') + 1);
				// This blocks until nxproxy exits, and that is when Run returns.
				Start("DISPLAY", display, "nxproxy", "-S", "nx/nx,link=lan,retry=30,connect=" + host + ":" + n).WaitForExit();
			} finally {
				if (xserver != null) {
					xserver.Kill();
					xserver.WaitForExit();
				}
			}
		}
	}
}
