/*
 * Removes an installed program and its plugins. Unless the HKLM value UpgradeFrameworkNote is
 * present and nonzero, it kills UBTService processes. If no UEIPSvc service is then found, it
 * silently uninstalls each MSI product code listed under Plugin\Installed and deletes that
 * product's Uninstall entry. Last, it deletes the program's registry trees under HKLM and HKCU and
 * its CommonApplicationData folder. Most steps catch and ignore exceptions so later cleanup still
 * runs.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Net.Sockets;


namespace UninstallAllPlugins
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			bool bNead = false;
			// A false result ends the program before anything is changed.
			if (!CheckUpgradeNote())
				return;

			Process[] processUbtSvc = Process.GetProcessesByName("UBTService");
			foreach (Process p in processUbtSvc)
			{
				// Each process gets a 3-second pause after being killed, before the service lookup
				// runs.
				p.Kill();
				System.Threading.Thread.Sleep(3000);
			}
			// Plugins are removed only when the lookup succeeds and finds no UEIPSvc.
			if (UbtServiceHasRemoved())
				bNead = true;
			if (bNead)
				RemovePlugin();
  
			RemoveRegistry();
            DeleteRemainFile();
         }
        private static void DeleteRemainFile()
        {
            try
            {
                string path = @"OEM\User Experience Improvement Program\";
                string remainFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    path);
                // The folder is deleted recursively, and a missing folder is skipped.
                if (Directory.Exists(remainFolderPath))
                    Directory.Delete(remainFolderPath, true);


            }
            catch (Exception ex)
            {

            }

        }
		/// <summary>
		/// Returns true when the value is absent or equals 0. Any other value returns false; for
		/// example, a value of 1 makes Main exit.
		/// </summary>
		private static bool CheckUpgradeNote()
		{
			object Note = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\OEM\\User Experience Improvement Program", "UpgradeFrameworkNote", null);
			if (Note != null)
			{
				if ((int)Note == 0 )
					return true;
			}
			else
				return true;
			return false;
		}
        /// <summary>
        /// A failed service lookup counts as the service being absent.
        /// </summary>
        private static bool CheckUbtServiceExist()
        {
            try
            {
                ServiceController serviceToRemove = ServiceController.GetServices().Where(s => s.ServiceName == "UEIPSvc").FirstOrDefault();
                if (serviceToRemove == null)
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
		/// <summary>
		/// A failed lookup returns false here, so an error blocks plugin removal.
		/// </summary>
		private static bool UbtServiceHasRemoved()
		{
			try
			{
                ServiceController serviceToRemove = ServiceController.GetServices().Where(s => s.ServiceName == "UEIPSvc").FirstOrDefault();
				if (serviceToRemove == null)
					return true;
			}
			catch (Exception ex)
			{
				return false;
			}
			return false;
		}

		private static void RemovePlugin()
		{
			try
			{
				RegistryKey rk = Registry.LocalMachine;
				rk = rk.OpenSubKey("SOFTWARE\\OEM\\User Experience Improvement Program\\Plugin\\Installed");
				string[] strPlugins = rk.GetValueNames();
				ProcessStartInfo psi = new ProcessStartInfo();
				psi.FileName = Environment.SystemDirectory + "\\msiexec.exe";
				foreach (string strValueName in strPlugins)
				{
					// Each value's data holds a product code, and the value name itself is not
					// used.
					string strPid = (string)rk.GetValue(strValueName);
					// These two product codes are left installed.
					if ((strPid == "{12A718F2-2357-4D41-9E1F-18583A4745F7}") ||
						(strPid == "{F89EF116-C406-4436-AC12-2FEF6A6F117C}"))
					{
						continue;
					}
					psi.Arguments = "/X " + strPid + " /q";
					psi.WorkingDirectory = Environment.SystemDirectory;
					psi.UseShellExecute = true;
					Process process = Process.Start(psi);
					if (process != null)
					{
						// Waiting for msiexec to exit keeps uninstalls sequential before the
						// Uninstall key is deleted.
						process.WaitForExit();
						RemoveRegUninstall(strPid);
					}
 				}
				rk.Close();
			}
			catch (Exception ex)
			{

			}
		}
		private static void RemoveRegUninstall(string strPid)
		{
			try
			{
				RegistryKey registryKeyLocal = Registry.LocalMachine;
				registryKeyLocal = registryKeyLocal.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true);
                // Passing false means a missing subkey does not throw.
                registryKeyLocal.DeleteSubKeyTree(strPid, false);
				registryKeyLocal.Close();
			}
			catch(Exception ex)
			{

			}
		}
		private static void RemoveRegistry()
		{
			RegistryKey rk = Registry.LocalMachine;
			try
			{
				rk = rk.OpenSubKey("SOFTWARE\\OEM", true);
				rk.DeleteSubKeyTree("User Experience Improvement Program", false);
				rk.Close();
			}
			catch
			{

			}
            // Each hive has its own try, so a failure under HKLM still lets HKCU be cleared.
            rk = Registry.CurrentUser;
            try
            {
                rk = rk.OpenSubKey("SOFTWARE\\OEM", true);
                rk.DeleteSubKeyTree("User Experience Improvement Program", false);
                rk.Close();
            }
            catch
            {

            }
		}
	}
}
