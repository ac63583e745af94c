/*
 * Runs msiexec.exe silently with no window to install, uninstall or repair a package given by
 * path. Each method waits for msiexec to finish and returns its exit code, or -1 if starting or
 * waiting throws.
 */
using System;
using System.Diagnostics;

namespace FwUpdaterCore
{
	public class SWInstaller
	{
		// Quotes cannot occur in Windows paths; removing them keeps the value inside its quoted argument.
		private static string SanitizePath(String path)
		{
			return path == null ? null : path.Replace("\"", String.Empty);
		}

		public static int InstallSW(String softwareFilename)
		{
			Global.Log.Information("Install software: " + softwareFilename);
			try
			{
				using Process p = new Process { StartInfo = { FileName = "msiexec.exe", Arguments = String.Format("/qn /i \"{0}\" ALLUSERS=1 AGREETOLICENSE=YES", SanitizePath(softwareFilename)), CreateNoWindow = true } };
				p.Start();
				// Blocks until msiexec exits, so ExitCode is available on the next line.
				p.WaitForExit();
				return p.ExitCode;
			}
			catch (Exception)
			{
				// Any exception, such as msiexec failing to start, collapses to -1 instead of
				// propagating.
				return -1;
			}
		}

		public static int UninstallSW(String softwareFilename)
		{
			Global.Log.Information("Uninstall software: " + softwareFilename);
			try
			{
				using Process p = new Process { StartInfo = { FileName = "msiexec.exe", Arguments = String.Format("/qn /x \"{0}\" ALLUSERS=1 AGREETOLICENSE=YES", SanitizePath(softwareFilename)), CreateNoWindow = true } };
				p.Start();
				p.WaitForExit();
				return p.ExitCode;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// Works like the other two but passes the /f repair switch, and it writes no log line
		/// first.
		/// </summary>
		public static int RepairSW(String installerPathAndName)
		{
			try
			{
				using Process p = new Process { StartInfo = { FileName = "msiexec.exe", Arguments = String.Format("/qn /f \"{0}\" ALLUSERS=1 AGREETOLICENSE=YES", SanitizePath(installerPathAndName)), CreateNoWindow = true } };
				p.Start();
				p.WaitForExit();
				return p.ExitCode;
			}
			catch (Exception)
			{
				return -1;
			}
		}
	}
}
