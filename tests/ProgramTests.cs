/*
 * Tests drive the built UninstallAllPlugins.exe end to end: each test seeds registry keys, a log
 * file, plugin entries or a fake service, runs the program under Mono, then checks what survived.
 * Seed and SeedPlugins set up state, StartUbtService supplies a live process to be killed, Run
 * captures the program's console output, and Dispose undoes everything after every test. An
 * upgrade note of 1 must leave all state untouched, while 0 lets removal proceed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UninstallAllPlugins.Tests
{
	// Runs the built program under Mono on the machine's own registry, /usr/share and processes;
	// the tests share one class so that they never run in parallel.
	public class ProgramTests : IDisposable
	{
		const string Tree = "SOFTWARE\\OEM\\User Experience Improvement Program";
		const string Sibling = "SOFTWARE\\OEM\\Other";
		const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
		const string Unit = "/etc/systemd/system/UEIPSvc.service";
		/// <summary>
		/// Only the first two codes are expected in msiexec output; the third must be left
		/// installed.
		/// </summary>
		static readonly string[] Codes = { "{0A1B2C3D-0000-4000-8000-000000000001}", "{0A1B2C3D-0000-4000-8000-000000000002}", "{12A718F2-2357-4D41-9E1F-18583A4745F7}" };
		static readonly RegistryKey[] Hives = { Registry.LocalMachine, Registry.CurrentUser };
		static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OEM", "User Experience Improvement Program");
		static readonly string LogFile = Path.Combine(Folder, "Logs", "log.txt");
		/// <summary>
		/// Copying /bin/sleep to a file named UBTService gives a process with that name that the
		/// program can find and kill.
		/// </summary>
		static readonly string UbtServicePath = Path.Combine(Path.GetTempPath(), "UBTService");
		Process ubtService;

		static void Seed(int note)
		{
			foreach (RegistryKey hive in Hives)
			{
				hive.CreateSubKey(Tree).Close();
				hive.CreateSubKey(Sibling).Close();
			}
			// Only the LocalMachine tree gets the note; 1 makes the program stop before doing
			// anything, 0 lets it proceed.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Tree, true))
				key.SetValue("UpgradeFrameworkNote", note, RegistryValueKind.DWord);
			Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
			File.WriteAllText(LogFile, "log");
		}

		static void SeedPlugins()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Tree + "\\Plugin\\Installed"))
				for (int i = 0; i < Codes.Length; i++)
				{
					key.SetValue("Plugin" + i, Codes[i]);
					// Each plugin also gets an Uninstall entry, so tests can check it is removed
					// after uninstalling.
					Registry.LocalMachine.CreateSubKey(Uninstall + Codes[i]).Close();
				}
		}

		Process StartUbtService()
		{
			File.Copy("/bin/sleep", UbtServicePath, true);
			// Sleeping 60 seconds keeps it alive far longer than any test, so an early exit means
			// it was killed.
			return ubtService = Process.Start(UbtServicePath, "60");
		}

		static string Run()
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "UninstallAllPlugins.exe");
			psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			// Lets Mono resolve the program's Windows-style paths on Linux.
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(psi))
			{
				// Output is read to the end before WaitForExit, so a full pipe cannot block the
				// program.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		static bool Exists(RegistryKey hive, string name)
		{
			using (RegistryKey key = hive.OpenSubKey(name))
				return key != null;
		}

		public void Dispose()
		{
			if (ubtService != null && !ubtService.HasExited)
				ubtService.Kill();
			foreach (RegistryKey hive in Hives)
			{
				// Passing false means keys already removed by the program do not make cleanup
				// throw.
				hive.DeleteSubKeyTree(Tree, false);
				hive.DeleteSubKeyTree(Sibling, false);
			}
			foreach (string code in Codes)
				Registry.LocalMachine.DeleteSubKeyTree(Uninstall + code, false);
			if (Directory.Exists(Folder))
				Directory.Delete(Folder, true);
			File.Delete(Unit);
			File.Delete(UbtServicePath);
		}

		[Fact]
		public void UpgradeNoteStopsBeforeAnything()
		{
			Seed(1);
			Process process = StartUbtService();
			Run();
			Assert.True(Exists(Registry.LocalMachine, Tree));
			Assert.True(Exists(Registry.CurrentUser, Tree));
			Assert.True(File.Exists(LogFile));
			// Still running proves the note stopped the program before any process was killed.
			Assert.False(process.HasExited);
		}

		[Fact]
		public void UbtServiceIsKilled()
		{
			Seed(0);
			Process process = StartUbtService();
			Run();
			// Five seconds against a 60 second sleep, so exiting here means the program killed it.
			Assert.True(process.WaitForExit(5000));
		}

		[Fact]
		public void TreesAndFolderAreDeleted()
		{
			Seed(0);
			Run();
			foreach (RegistryKey hive in Hives)
			{
				Assert.False(Exists(hive, Tree));
				// The sibling surviving shows deletion is limited to the tree, not its parent.
				Assert.True(Exists(hive, Sibling));
			}
			Assert.False(Directory.Exists(Folder));
		}

		[Fact]
		public void PluginsAreUninstalledButTheSkippedOne()
		{
			Seed(0);
			SeedPlugins();
			string output = Run();
			for (int i = 0; i < 2; i++)
			{
				Assert.Contains("msiexec /X " + Codes[i] + " /q", output);
				Assert.False(Exists(Registry.LocalMachine, Uninstall + Codes[i]));
			}
			Assert.DoesNotContain(Codes[2], output);
			Assert.True(Exists(Registry.LocalMachine, Uninstall + Codes[2]));
		}

		[Fact]
		public void PluginsStayWhileUEIPSvcIsInstalled()
		{
			Seed(0);
			SeedPlugins();
			// GetServices builds names from unit file names alone, so an empty file makes UEIPSvc
			// appear installed.
			File.WriteAllText(Unit, "");
			Assert.DoesNotContain("msiexec", Run());
		}
	}
}
