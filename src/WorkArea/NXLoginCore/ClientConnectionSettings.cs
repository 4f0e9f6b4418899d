/*
 * Holds one connection's settings as public fields with defaults, read and written as XML through
 * XmlSerializer. Load deserializes into a new object and then copies every public field onto this
 * one. So elements missing from the file take the field initializers' defaults, not the values
 * this object held before.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace NXLoginCore
{
	// Connection properties, kept in XML files (-f, default.nxlogin)
	public class ClientConnectionSettings
	{
		public string Name;
		public string RemoteHost;
		public int NxDisplayNum = 1;
		public string RemoteNxAgentCmd = "nxagent";
		public string NxGeometry;
		public bool RemotePassword;
		// The builtin X server (XWin) exists on Windows only
		public bool UseBuiltinX = OperatingSystem.IsWindows();
		/// <summary>
		/// -1 makes ClientConnection.Run keep the inherited DISPLAY.
		/// </summary>
		public int LocalX11DisplayNum = OperatingSystem.IsWindows() ? 0 : -1;
		public bool UseLocalX11HostDisplayNotation;
		public bool XAuthEnabled = true;
		public string CygwinPrefix = @"C:\cygwin";

		public void Save(string file) {
			using (StreamWriter w = new StreamWriter(file)) {
				new XmlSerializer(typeof(ClientConnectionSettings)).Serialize(w, this);
			}
		}

		public void Load(string file) {
			ClientConnectionSettings loaded;
			using (StreamReader r = new StreamReader(file)) {
				loaded = (ClientConnectionSettings) new XmlSerializer(typeof(ClientConnectionSettings)).Deserialize(r);
			}
			foreach (FieldInfo f in typeof(ClientConnectionSettings).GetFields()) {
				f.SetValue(this, f.GetValue(loaded));
			}
		}
	}
}
