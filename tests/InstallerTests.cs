/*
 * Tests the installer through its "assemblypath" parameter, set to a program in a fresh temporary
 * folder. Uninstall must end a running process started from that path but not one with the same
 * file name in another folder; Install must start the program, seen by a shell script that creates
 * a marker file. The tests use /bin/sleep, sh and chmod, so they need a Unix-like system.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Hip2Eye;
using Xunit;

namespace HipEye2.Tests
{
	public class InstallerTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		private static InstallerClass Installer(string assemblyPath)
		{
			InstallerClass installer = new InstallerClass();
			installer.Context = new InstallContext();
			installer.Context.Parameters["assemblypath"] = assemblyPath;
			return installer;
		}

		// a copy of a long-running program, named as the installed one
		private Process StartCopy(string folder)
		{
			string path = Path.Combine(_folder, folder, "HipEye2");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// A copy of sleep named HipEye2 gives a process with that name, alive for 60 seconds.
			File.Copy("/bin/sleep", path);
			return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
		}

		[Fact]
		public void UninstallEndsOnlyTheInstalledCopy()
		{
			Process installed = StartCopy("installed");
			Process other = StartCopy("other");
			// Gives both processes time to start before Uninstall looks for them.
			Thread.Sleep(200);

			Installer(Path.Combine(_folder, "installed", "HipEye2")).Uninstall(new Hashtable());

			Assert.True(installed.WaitForExit(5000));
			Assert.False(other.HasExited);
			other.Kill();
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void InstallStartsTheProgram()
		{
			string marker = Path.Combine(_folder, "started");
			string program = Path.Combine(_folder, "HipEye2");
			Directory.CreateDirectory(_folder);
			File.WriteAllText(program, "#!/bin/sh\ntouch '" + marker + "'\n");
			Process.Start("chmod", "+x '" + program + "'").WaitForExit();

			Installer(program).Install(new Hashtable());

			// Polls up to 50 times, 100 milliseconds apart, for the script to run.
			for (int i = 0; i < 50 && !File.Exists(marker); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(marker));
			Directory.Delete(_folder, true);
		}
	}
}
