/*
 * Chooses which remote script ClientConnection.Run sends through ssh.
 */
namespace NXLoginCore
{
	public enum SessionTypes { NonPersistent, Persistent, Resumable, AutoResume }
}
