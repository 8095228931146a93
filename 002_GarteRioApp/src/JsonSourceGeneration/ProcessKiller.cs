/*
 * Kills a process with its whole tree on a pool thread, then disposes it; null returns a completed
 * task and all failures are swallowed.
 */
using System.Diagnostics;

namespace JsonSourceGeneration;
internal static class ProcessKiller
{
    public static Task KillProcessTreeAsync(Process? process, int reserved = 0)
	{
		if (process == null)
			return Task.CompletedTask;
		return Task.Run(delegate
		{
			try
			{
				if (!process.HasExited)
					process.Kill(entireProcessTree: true);
			}
			catch
			{
			}
			finally
			{
				try
				{
					process.Dispose();
				}
				catch
				{
				}
			}
		});
	}
}
