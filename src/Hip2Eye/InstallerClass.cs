/*
 * Stops running copies of the installed program before its files are installed and after it is
 * uninstalled, and launches the installed program once installation finishes. The constructor
 * hooks BeforeInstall, while Install and Uninstall call the base installer first. The
 * "assemblypath" context parameter serves both as the program to launch and as the executable path
 * that decides which running processes are stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;
using HipEye2;

namespace Hip2Eye
{
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        public InstallerClass()
        {
            // Stopping copies in BeforeInstall keeps a running instance from holding the files
            // that are about to be replaced.
            this.BeforeInstall += new InstallEventHandler(InstallerClass_BeforeInstall);
        }

        private void InstallerClass_BeforeInstall(object sender, InstallEventArgs e)
        {
            KillRunningInstances(); 
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            // The program is started only after base.Install has returned without throwing, so a
            // failed installation launches nothing.
            Process.Start(Context.Parameters["assemblypath"]);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // Kill the process
            KillRunningInstances();
        }

        private void KillRunningInstances()
        {
            Process[] myInstances = Process.GetProcessesByName("HipEye2");
            foreach (Process p in myInstances)
            {
                // Only copies started from the installed path are stopped; other processes named
                // HipEye2 are left running. MainModule can throw for processes this installer
                // cannot inspect, and those are passed over.
                try
                {
                    if (p.MainModule.FileName == Context.Parameters["assemblypath"])
                    {
                        p.Kill();
                        // Waiting for exit makes sure the process is gone before installation or
                        // uninstallation continues.
                        p.WaitForExit();
                    }
                }
                catch (Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }    
    }
}
