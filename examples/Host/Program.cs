using System;
using System.IO;
using Microsoft.Win32;

using ACE_APM_Foundation = PRIRETIA.ACE.APM.Foundation;
using ACE_CLI_Foundation = PRIRETIA.ACE.CLI.Foundation;
using ACE_LOG_Foundation = PRIRETIA.ACE.LOG.Foundation;
using ACE_LOG_Foundation_Private = PRIRETIA.ACE.LOG.Foundation.Private;

namespace PRIRETIA.ACE.APM.Host
{
    /// <summary>
    /// Does the host's part: creates the runtime, plays the installer once, starts the profile manager on
    /// the runtime and lists its named profiles until Enter or the end of the input.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string runtimeFolder = Path.GetDirectoryName(typeof(ACE_CLI_Foundation.HComponent).Assembly.Location);
            ACE_CLI_Foundation.HComponent runtime = new ACE_CLI_Foundation.HComponent((args.Length == 1) ? args[0] : Path.Combine(runtimeFolder, "Runtime.xml"));

            if (ACE_LOG_Foundation_Private.Settings.ReadPackage("Core-Static").Location == null)
            {
                // The installer: the runtime's folder is Core-Static, with the predefined profiles in ..\Profiles.
                ACE_LOG_Foundation_Private.Settings.WriteSetting(new string[] { "Packages", "Core-Static" }, "Location", runtimeFolder);

                string machineKey = (IntPtr.Size == 8) ? "software\\wow6432node\\PRIRETIA" : "software\\PRIRETIA";
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(machineKey))
                {
                    key.SetValue("StartProgramFolder", Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, "Programs"));
                }
            }

            Server.ProfileManager profileManager = new Server.ProfileManager(runtime);
            ACE_APM_Foundation.IProfileManager client = (ACE_APM_Foundation.IProfileManager)ACE_LOG_Foundation.Communications.ConnectToObject("ProfileManager");

            foreach (ACE_APM_Foundation.NamedProfileDescriptor descriptor in client.GetNamedProfiles())
            {
                Console.WriteLine("{0}: {1}", descriptor.Name, descriptor.Description);
            }

            Console.ReadLine();
            profileManager.CleanUp();
        }
    }
}
