/*
 * Runs Windows network utilities as hidden child processes with no console window, and blocks
 * until each one has finished.
 */
using System.Diagnostics;

namespace JallaLor.Logic
{
	internal static class Cmd
	{
		public static string FlushDns()
		{
			using Process process = new Process
			{
				StartInfo =
				{
					FileName = "ipconfig",
					Arguments = "/flushdns",
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true
				}
			};
			process.Start();
			// Output is read to the end before WaitForExit, so a full pipe cannot leave the child
			// stuck writing while this thread waits.
			string result = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return result;
		}

		public static void ClearArpCache()
		{
			using Process process = new Process
			{
				StartInfo =
				{
					FileName = "netsh",
					Arguments = "interface ip delete arpcache",
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false,
					CreateNoWindow = true
				}
			};
			// Output is not redirected and the exit code is not read, so the caller learns nothing
			// about the outcome.
			process.Start();
			process.WaitForExit();
		}
	}
}
