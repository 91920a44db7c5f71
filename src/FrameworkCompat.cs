/*
 * Members that Program.cs calls and .NET Framework 4.8 lacks (they came with later .NET), filled in
 * for this net48 build, which runs under Mono on Linux.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public enum HighDpiMode
{
	SystemAware
}

internal static class FrameworkCompat
{
	[DllImport("libc", SetLastError = true)]
	private static extern int kill(int pid, int sig);

	extension(Application)
	{
		/// <summary>
		/// .NET Framework takes DPI awareness from the manifest, so there is nothing to set; false
		/// says so.
		/// </summary>
		public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
	}

	extension(Environment)
	{
		/// <summary>The .exe's own path; under Mono the process's main module is mono.</summary>
		public static string? ProcessPath => Application.ExecutablePath;
	}

	extension(Process process)
	{
		/// <summary>
		/// Ends the process and, with entireProcessTree, all its descendants. Mono has no parent-pid
		/// call, so they are read from Linux's /proc/&lt;pid&gt;/task/&lt;tid&gt;/children lists.
		/// </summary>
		public void Kill(bool entireProcessTree)
		{
			var ids = new List<int> { process.Id };
			for (int i = 0; entireProcessTree && i < ids.Count; i++)
			{
				try
				{
					foreach (var task in Directory.GetDirectories($"/proc/{ids[i]}/task"))
					{
						foreach (var child in File.ReadAllText(Path.Combine(task, "children")).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
						{
							ids.Add(int.Parse(child));
						}
					}
				}
				catch (IOException)
				{
					// That process has already exited, and its children with it or reparented.
				}
			}
			foreach (var id in ids)
			{
				kill(id, 9); // SIGKILL
			}
		}
	}
}
