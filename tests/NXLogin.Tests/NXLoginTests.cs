/*
 * Launches the built NXLogin program as a child process, gathers its stdout and stderr into one
 * buffer, and checks exit codes, messages and the windows it opens. Start records each child so
 * that Dispose can kill its process tree. Finish waits up to a minute and asserts the exit code,
 * and Shows polls xwininfo until a window title appears or disappears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NXLoginCore;
using Xunit;

namespace NXLogin.Tests
{
	// Runs the built NXLogin against sshd on localhost and the X server :99, which .ci/run starts
	public class NXLoginTests : IDisposable
	{
		/// <summary>
		/// Every process made by Start; each is killed with its whole tree in Dispose.
		/// </summary>
		List<Process> started = new List<Process>();
		static readonly string program = Path.Combine(AppContext.BaseDirectory, "NXLogin");
		static readonly string home = Environment.GetEnvironmentVariable("HOME");

		Process Start(StringBuilder output, params string[] args) {
			ProcessStartInfo psi = new ProcessStartInfo(program);
			foreach (string arg in args) {
				psi.ArgumentList.Add(arg);
			}
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			Process p = Process.Start(psi);
			// The handlers run on other threads, so they lock the builder; the end-of-stream event
			// carries null and appends an empty line.
			p.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			p.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			started.Add(p);
			return p;
		}

		// A failed test leaves no NXLogin, X server or persistent agent behind
		public void Dispose() {
			foreach (Process p in started) {
				p.Kill(true);
			}
			// The persistent agent P52 is not a child of any recorded process, so it is found by
			// its full command line.
			Process.Start("pkill", "-f \"nxagent -name P52\"").WaitForExit();
		}

		static string Finish(Process p, StringBuilder output, int exitCode) {
			// The timed wait fails the test after 60 s; the untimed wait then lets the redirected
			// output finish reading, so the returned text is complete.
			Assert.True(p.WaitForExit(60000));
			p.WaitForExit();
			Assert.Equal(exitCode, p.ExitCode);
			return output.ToString();
		}

		string Check(int exitCode, params string[] args) {
			StringBuilder output = new StringBuilder();
			return Finish(Start(output, args), output, exitCode);
		}

		// Waits until a window with this title is shown on the display, or is gone
		static bool Shows(string display, string title, bool shown = true) {
			// 60 polls 500 ms apart allow about 30 s; with shown=false the loop waits for the
			// title to be absent.
			for (int i = 0; i < 60; i++) {
				Process x = Process.Start(new ProcessStartInfo("xwininfo", "-root -children -display " + display) { RedirectStandardOutput = true });
				// The title is matched in quotes, the way xwininfo prints window names.
				if (x.StandardOutput.ReadToEnd().Contains("\"" + title + "\"") == shown) {
					return true;
				}
				Thread.Sleep(500);
			}
			return false;
		}

		[Fact]
		public void ArgumentErrorsAndToolLookup() {
			// The expected exit codes are 1 for usage errors, 2 for a missing settings file and 3
			// for errors while running.
			Assert.Contains("Usage:", Check(1));
			Assert.Contains("Usage:", Check(1, "-x", "localhost:1"));
			Assert.Contains("File not found", Check(2, "-f", "nosuch.xml"));
			Assert.Contains("Required argument missing", Check(3, "-g"));
			Assert.Contains("Tool not found: ssh", Check(3, "-np", "localhost:1"));

			// default.nxlogin beside the program names /usr as Cygwin prefix, so -np finds ssh there;
			// then -r fails, as :59 has no session
			string defaults = Path.Combine(AppContext.BaseDirectory, "default.nxlogin");
			ClientConnectionSettings s = new ClientConnectionSettings();
			s.CygwinPrefix = "/usr";
			s.Save(defaults);
			// With no PID file, kill -HUP fails and -r must report a failed remote command.
			File.Delete(Path.Combine(home, ".nxlogin-59.pid"));
			try {
				Assert.Contains("Remote command failed", Check(3, "-np", "-r", "localhost:59"));
			} finally {
				File.Delete(defaults);
			}
		}

		[Fact]
		public void NonPersistentSessionEndsWithAgent() {
			StringBuilder output = new StringBuilder();
			// timeout ends the agent after 10 s, which ends nxproxy and so the run, with exit code
			// 0.
			Process p = Start(output, "-v", "-g", "800x600", "-ra", "timeout 10 nxagent -name T51", "localhost:51");
			Assert.True(Shows(":99", "T51"));
			Assert.Contains("-nopersistent -geometry 800x600 :51", Finish(p, output, 0));
		}

		[Fact]
		public void PersistentSessionIsResumed() {
			StringBuilder output = new StringBuilder();
			Process p = Start(output, "-p", "-ra", "nxagent -name P52", "localhost:52");
			Assert.True(Shows(":99", "P52"));
			// Killing NXLogin's tree closes the window but leaves the persistent agent running for
			// the second run.
			p.Kill(true);
			Assert.True(Shows(":99", "P52", false));

			output = new StringBuilder();
			p = Start(output, "-a", "localhost:52");
			Assert.True(Shows(":99", "P52"));
			// Killing the agent named in the PID file ends the resumed proxy, so NXLogin exits 0.
			Process.GetProcessById(Int32.Parse(File.ReadAllText(Path.Combine(home, ".nxlogin-52.pid")))).Kill();
			Finish(p, output, 0);
		}

		[Fact]
		public void SettingsFileWithBuiltinX() {
			ClientConnectionSettings s = new ClientConnectionSettings();
			s.RemoteHost = "localhost";
			s.NxDisplayNum = 54;
			s.RemoteNxAgentCmd = "timeout 10 nxagent -name B54";
			s.NxGeometry = "640x480";
			s.UseBuiltinX = true;
			s.LocalX11DisplayNum = 60;
			// FindTool searches the stubs folder's bin, which is where XWin is taken from here.
			s.CygwinPrefix = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
			string file = Path.GetTempFileName();
			s.Save(file);

			StringBuilder output = new StringBuilder();
			Process p = Start(output, "-v", "-ac", "-f", file);
			Assert.True(Shows(":60", "B54"));
			string trace = Finish(p, output, 0);
			Assert.Contains("XWin :60 -ac", trace);
			Assert.Contains("-geometry 640x480 :54", trace);
			// A nonzero exit shows that the finally block in Run stopped the X server on :60.
			Process x = Process.Start("xwininfo", "-root -display :60");
			x.WaitForExit();
			Assert.NotEqual(0, x.ExitCode);

			// A file that leaves UseBuiltinX out starts no XWin outside Windows; :59 has no session
			File.WriteAllText(file, "<ClientConnectionSettings><RemoteHost>localhost</RemoteHost><NxDisplayNum>59</NxDisplayNum></ClientConnectionSettings>");
			File.Delete(Path.Combine(home, ".nxlogin-59.pid"));
			Assert.Contains("Remote command failed", Check(3, "-r", "-f", file));
		}
	}
}
