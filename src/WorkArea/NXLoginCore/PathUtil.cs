using System.IO;
using System.Reflection;

namespace NXLoginCore
{
	public class PathUtil
	{
		// Folder of the running program
		public static string ProgramDirectory() {
			// Takes the entry assembly, so this gives the host program's folder rather than this
			// library's.
			return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		}
	}
}
