/*
 * Gives each test its own sandbox and a running ProfileManager. The constructor points the data
 * folder, the product's registry settings and the shortcut folder into a new temp folder. Start
 * builds the manager over a runtime loaded from Runtime.xml and fetches it back from the published
 * objects under the name ProfileManager. The remaining helpers read back what the manager wrote or
 * what the runtime holds live. Tests fill the profiles folder with Predefined or PredefinedWith
 * before calling Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PRIRETIA.ACE.APM.Foundation;
using PRIRETIA.ACE.CLI.Foundation;
using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.LOG.Foundation.Private;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIRETIA.ACE.APM.Server.Tests
{
    /// <summary>
    /// Plays the host's part in a folder of the test's own: installs (Core-Static, predefined profiles,
    /// the shortcut folder), starts ProfileManager on the runtime stand-in and reaches it as IProfileManager.
    /// </summary>
    public abstract class HostFixture : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly: Runtime.xml is read from it, and predefined profile files
        /// come from the Profiles folder beside it.
        /// </summary>
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Identifiers of the first and second Graphics adapters as they appear in profile XML;
        /// Samples(0) and Samples(1) read the live values of the same two adapters.
        /// </summary>
        protected static readonly string Udid0 = "PCI_VEN_FFFF_DEV_0001_0";
        protected static readonly string Udid1 = "PCI_VEN_FFFF_DEV_0002_1";

        /// <summary>
        /// xUnit builds a new instance for each test, so no two tests share this folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "apm-" + Guid.NewGuid().ToString("N"));
        protected HComponent Runtime;
        protected ProfileManager Manager;
        protected IProfileManager Client;

        protected HostFixture()
        {
            // Data() looks for the manager's files under Root/data, which this variable points to.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // Registry settings are per user, not per folder, so whatever an earlier test left is
            // removed; false makes a missing key no error. This shared state is why the assembly
            // attribute above runs tests one at a time.
            Registry.CurrentUser.DeleteSubKeyTree(Settings.ROOT, false);
            Directory.CreateDirectory(Path.Combine(Root, "core"));
            Directory.CreateDirectory(Path.Combine(Root, "Profiles"));
            // Tests that later write Version 2.0 stand for an upgrade.
            Settings.WriteSetting(new[] { "Packages", "Core-Static" }, "Location", Path.Combine(Root, "core"));
            Settings.WriteSetting(new string[0], "Version", "1.0");
            // A 64-bit process (8-byte IntPtr) writes below wow6432node; Link() expects shortcuts
            // in Presets under this folder.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey((IntPtr.Size == 8) ? @"software\wow6432node\PRIRETIA" : @"software\PRIRETIA"))
            {
                key.SetValue("StartProgramFolder", Path.Combine(Root, "programs"));
            }
        }

        public virtual void Dispose()
        {
            if (Manager != null)
            {
                Manager.CleanUp();
            }
        }

        protected void Predefined(params string[] names)
        {
            foreach (string name in names)
            {
                // File.Copy without overwrite throws if the file already exists, so each name can
                // be given only once per test.
                File.Copy(Path.Combine(Bin, "..", "Profiles", name + ".xml"), Path.Combine(Root, "Profiles", name + ".xml"));
            }
        }

        protected void PredefinedWith(string name, string castes)
        {
            // The castes text is inserted unchanged, so a test can pass broken XML such as an
            // unclosed Caste element.
            File.WriteAllText(Path.Combine(Root, "Profiles", name + ".xml"),
                "<Profile><NamedProfileDescriptor><Name>" + name + "</Name></NamedProfileDescriptor>" + castes + "</Profile>");
        }

        protected IProfileManager Start(bool newRuntime = true)
        {
            // Cleaning up the previous manager before building the next one makes this a restart;
            // CleanUp unpublishes it, as the last test checks.
            if (Manager != null)
            {
                Manager.CleanUp();
            }

            // With newRuntime false, the runtime keeps any values or Present flags a test changed
            // across the restart; true reloads everything from Runtime.xml.
            if (newRuntime)
            {
                Runtime = new HComponent(Path.Combine(Bin, "Runtime.xml"));
            }

            Manager = new ProfileManager(Runtime);
            // The stub keeps published objects in this process, so the client is the manager
            // itself.
            Client = (IProfileManager)Communications.ConnectToObject("ProfileManager");
            return Client;
        }

        /// <summary>
        /// Lets the logon profile's saver write WSProfiles.xml.
        /// </summary>
        protected static void WaitForSaver()
        {
            // Every test that reads WSProfiles.xml calls this first.
            Thread.Sleep(2600);
        }

        protected void ApplyRuntime()
        {
            Runtime.Apply(new Dictionary<string, object>());
        }

        protected string Data(string name)
        {
            return Path.Combine(Root, "data", "PRIRETIA", "ACE", name);
        }

        protected string Link(string name)
        {
            return Path.Combine(Root, "programs", "Presets", name + ".lnk");
        }

        protected static string Text(string path)
        {
            // Each byte is decoded as ASCII and NULs are dropped, so UTF-16 text in a shortcut can
            // be searched: bytes 'G',0,'a',0 become "Ga".
            return Encoding.ASCII.GetString(File.ReadAllBytes(path)).Replace("\0", "");
        }

        protected string[] Names()
        {
            return Array.ConvertAll(Client.GetNamedProfiles(), d => d.Name);
        }

        protected Property Live(string caste, string feature, string property)
        {
            return Runtime.GetCaste(caste).GetProperty(feature, property);
        }

        protected Property Live(int adapter, string aspect, string feature, string property)
        {
            HAdapter a = Runtime.GetCaste("Graphics").Adapters[adapter];
            // A null aspect reads a feature held by the adapter itself, such as Power/Overdrive;
            // otherwise the aspect whose PersistentID matches is used.
            return ((aspect == null) ? (HCCAA)a : a.Aspects.Find(x => x.PersistentID == aspect)).GetProperty(feature, property);
        }

        protected Property Samples(int adapter)
        {
            return Live(adapter, "Graphics3D", "AntiAliasing", "Samples");
        }
    }
}
