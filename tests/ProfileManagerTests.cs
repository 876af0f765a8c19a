/*
 * Drives ProfileManager end to end through the IProfileManager it publishes. Each test sets up its
 * sandbox, calls Start, then acts through the client or by changing live runtime values. It then
 * checks the files under the data folder, the shortcuts, the product's registry settings and the
 * live values. Expected numbers come from Runtime.xml and the predefined profile files: for
 * example, Samples starts at 2 on the first adapter, and Game holds 8. Calling Start again plays a
 * restart, and every check of WSProfiles.xml comes after WaitForSaver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using PRIRETIA.ACE.APM.Foundation;
using PRIRETIA.ACE.CLI.Foundation;
using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.LOG.Foundation.Private;
using Xunit;

namespace PRIRETIA.ACE.APM.Server.Tests
{
    public class ProfileManagerTests : HostFixture
    {
        /// <summary>
        /// Profile body with a Video setting plus Graphics settings for the second adapter only,
        /// which is absent when the runtime loads.
        /// </summary>
        private static readonly string LaterCastes =
            "<Caste name='Video'><Groups/><Feature name='Playback'><Property name='Deinterlacing' value='Weave'/></Feature></Caste>" +
            "<Caste name='Graphics'><Groups/><Adapter name='PCI_VEN_FFFF_DEV_0002_1'><Aspect name='Graphics3D'><Feature name='AntiAliasing'>" +
            "<Property name='Samples' value='4'/></Feature></Aspect></Adapter></Caste>";

        private static XmlDocument LoadXml(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document;
        }

        private static string Value(XmlNode xml, string xpath)
        {
            // The cast gives null when nothing matches, and GetAttribute gives "" for a missing
            // attribute, so null means no element was found.
            XmlElement property = xml.SelectSingleNode(xpath) as XmlElement;
            return (property == null) ? null : property.GetAttribute("value");
        }

        private static string Reimport()
        {
            // ReadSettings gives null for a missing key, so the result is then ""; a single value
            // named Later gives "Later".
            RegistrySetting[] settings = Settings.ReadSettings(new[] { "APM", "Reimport" });
            return string.Join(",", Array.ConvertAll(settings ?? new RegistrySetting[0], s => s.Name));
        }

        private void CreateProfile(string name, bool shortcut = false)
        {
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = name, HasDesktopShortcut = shortcut });
        }

        [Fact]
        public void StartImportsPredefinedProfilesButHiddenOnesAndPublishesItself()
        {
            Predefined("Game", "Movie");
            // A value under APM\Hide named after a predefined profile keeps that profile from
            // being imported.
            Settings.WriteSetting(new[] { "APM", "Hide" }, "Movie", "1");

            IProfileManager client = Start();

            Assert.Same(Manager, client);
            Assert.Equal(new[] { "Game" }, Names());
            Assert.Equal("Eight-sample anti-aliasing and full power", client.GetNamedProfiles()[0].Description);
            Assert.Equal("8", Value(LoadXml(Data("Profiles/Game.xml")), "//Adapter[@name='" + Udid0 + "']//Property[@name='Samples']"));
            Assert.Contains("Start Load profilename=\"Game\"", Text(Link("Game")));
            // The import records the installed version written by the fixture and leaves nothing
            // waiting for a reimport.
            Assert.Equal("1.0", Settings.ReadSetting(new[] { "APM" }, "LastImportedVersion"));
            Assert.Equal("", Reimport());
            // The logon profile still holds the starting value of 2, so importing Game did not
            // apply it.
            WaitForSaver();
            Assert.Equal("2", Value(LoadXml(Data("WSProfiles.xml")), "//Adapter[@name='" + Udid0 + "']//Property[@name='Samples']"));
        }

        [Fact]
        public void ImportWaitsForAbsentAdaptersAndOnlyRunsAgainAfterAnUpgrade()
        {
            Predefined("Game");
            PredefinedWith("Later", LaterCastes);
            Start();
            // Later waits for a reimport because its Graphics part names an adapter that is not
            // present yet; its Video part is written at once.
            Assert.Equal("Later", Reimport());
            XmlDocument later = LoadXml(Data("Profiles/Later.xml"));
            Assert.Equal("Weave", Value(later, "//Property[@name='Deinterlacing']"));
            Assert.Null(later.SelectSingleNode("//Caste[@name='Graphics']"));

            // Game is deleted so the restart can show that an import at the same version does not
            // bring it back; Start(false) keeps the runtime on which the adapter was just made
            // present.
            Client.DeleteNamedProfile("Game");
            Runtime.GetCaste("Graphics").Adapters[1].Present = true;
            Start(false);

            Assert.Equal(new[] { "Later" }, Names());
            // With the adapter present, the pending reimport runs and is cleared, and the
            // held-back Samples value of 4 is now in the file.
            Assert.Equal("", Reimport());
            Assert.Equal("4", Value(LoadXml(Data("Profiles/Later.xml")), "//Adapter[@name='" + Udid1 + "']//Property[@name='Samples']"));

            // A new installed version makes the next start import again, which restores the
            // deleted Game.
            Settings.WriteSetting(new string[0], "Version", "2.0");
            Start();
            Assert.Contains("Game", Names());
            Assert.Equal("2.0", Settings.ReadSetting(new[] { "APM" }, "LastImportedVersion"));
        }

        [Fact]
        public void AnUpgradeImportsAPredefinedProfileBesideTheUsersOwnOfTheSameName()
        {
            Predefined("Game");
            Start();
            Client.DeleteNamedProfile("Game");
            // A profile marked ModifiedByUser is expected to survive the upgrade import unchanged.
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = "Game", Description = "mine", ModifiedByUser = true });
            Settings.WriteSetting(new string[0], "Version", "2.0");

            Start();

            NamedProfileDescriptor[] profiles = Client.GetNamedProfiles();
            Assert.Equal("mine", Array.Find(profiles, d => d.Name == "Game").Description);
            // The imported copy gets a new name of the form the pattern checks: Game, then groups
            // of digits joined by underscores.
            Assert.Matches(@"^Game_\d{4}_\d+_\d+_\d+_\d+$", Assert.Single(profiles, d => d.Name != "Game").Name);
        }

        [Fact]
        public void CreateNamedProfileWritesTheLiveSettingsIndexesItAndMakesItsShortcut()
        {
            Start();
            // Changing a live value first shows that the profile is captured from the runtime.
            Samples(0).Value = "4";

            CreateProfile("Mine", true);

            XmlDocument profile = LoadXml(Data("Profiles/Mine.xml"));
            Assert.Equal("4", Value(profile, "//Adapter[@name='" + Udid0 + "']//Property[@name='Samples']"));
            Assert.Equal("Auto", Value(profile, "//Caste[@name='Video']//Property[@name='Deinterlacing']"));
            // Neither the MMVideo aspect nor the absent second adapter goes into the profile.
            Assert.Null(profile.SelectSingleNode("//Aspect[@name='MMVideo'] | //Adapter[@name='" + Udid1 + "']"));
            Assert.NotNull(LoadXml(Data("NamedProfilesIndex.xml")).SelectSingleNode("//NamedProfileDescriptor[Name='Mine']"));
            Assert.Contains("Start Load profilename=\"Mine\"", Text(Link("Mine")));
            Assert.Throws<InvalidOperationException>(() => CreateProfile("Mine"));

            // The stub reports Win8 on every system except Windows NT before major version 6, so
            // this key is the one that applies; HideProfileShortcut true suppresses the shortcut
            // even when one is asked for.
            Settings.WriteSetting(new[] { "Runtime", "ProfileManager", "Win8" }, "HideProfileShortcut", "true");
            CreateProfile("NoLink", true);
            Assert.False(File.Exists(Link("NoLink")));
        }

        [Fact]
        public void CreateNamedProfileKeepsOnlyTheComposedCastesAdaptersAndAspects()
        {
            Start();
            // With a composition, only the named caste, adapter and aspects are kept.
            Client.CreateNamedProfile(new NamedProfileDescriptor
            {
                Name = "AA",
                Composition = new[] { new NamedProfileAdapterComposition { CasteName = "Graphics", AdapterName = Udid0, Aspects = new[] { "Graphics3D" } } }
            });
            Client.CreateNamedProfile(new NamedProfileDescriptor
            {
                Name = "Desktop",
                Composition = new[] { new NamedProfileAdapterComposition { CasteName = "Graphics", AdapterName = Udid0, Aspects = new[] { "DisplaysManager", "DisplaysOptions" } } }
            });

            XmlDocument aa = LoadXml(Data("Profiles/AA.xml"));
            // AA holds exactly two properties, Samples and Mode, at their runtime values.
            Assert.Equal(2, aa.SelectNodes("//Property").Count);
            Assert.Equal("2", Value(aa, "/Profile/Caste[@name='Graphics']/Adapter[@name='" + Udid0 + "']/Aspect[@name='Graphics3D']//Property[@name='Samples']"));
            Assert.Equal("Multisample", Value(aa, "//Aspect[@name='Graphics3D']//Property[@name='Mode']"));

            XmlDocument desktop = LoadXml(Data("Profiles/Desktop.xml"));
            Assert.Null(desktop.SelectSingleNode("//Caste[@name='Video'] | //Aspect[@name='Graphics3D']"));
            Assert.Equal("1920x1080", Value(desktop, "//Aspect[@name='DisplaysManager']//Property[@name='Resolution']"));
            // The adapter's own Power feature and the caste-level DisplaysOptions feature, named
            // here as an aspect, are both kept.
            Assert.Equal("0", Value(desktop, "//Adapter/Feature[@name='Power']/Property"));
            Assert.Equal("1", Value(desktop, "/Profile/Caste/Feature[@name='DisplaysOptions']/Property"));
        }

        [Fact]
        public void ApplyNamedProfileSetsTheLiveValuesBack()
        {
            Predefined("Game", "Movie");
            Start();

            Client.ApplyNamedProfile("Game");
            Client.ApplyNamedProfile("Movie");

            // Game's Samples value of 8 is still live after Movie is applied over it.
            Assert.Equal("8", Samples(0).Value);
            Assert.Equal("1", Live(0, null, "Power", "Overdrive").Value);
            Assert.Equal("Adaptive", Live("Video", "Playback", "Deinterlacing").Value);
        }

        [Fact]
        public void ApplyNamedProfileToOneCasteAndAdapterLeavesTheRest()
        {
            Start();
            // Mine captures Samples 4 and Bob; the live values are then changed back, so each
            // apply below shows whether it changed anything.
            Samples(0).Value = "4";
            Live("Video", "Playback", "Deinterlacing").Value = "Bob";
            CreateProfile("Mine");
            Samples(0).Value = "2";
            Live("Video", "Playback", "Deinterlacing").Value = "Auto";

            // An adapter name that matches no adapter changes nothing.
            Client.ApplyNamedProfile("Mine", "Graphics", "OTHER");
            Assert.Equal("2", Samples(0).Value);

            Client.ApplyNamedProfile("Mine", "Graphics", Udid0);
            Assert.Equal("4", Samples(0).Value);
            // Only the Graphics caste was applied, so Video keeps the live Auto rather than Mine's
            // Bob.
            Assert.Equal("Auto", Live("Video", "Playback", "Deinterlacing").Value);
        }

        [Fact]
        public void ApplyNamedProfileWithWarningAsksTheHostFirst()
        {
            Start();
            Samples(0).Value = "4";
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = "Warn", ShowWarningWhenApplied = true });
            Samples(0).Value = "2";
            // The stub's CallMOM writes host commands to standard error, so capturing it shows
            // what was sent; the finally block restores the old writer even if the call throws.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                Client.ApplyNamedProfile("Warn");
            }
            finally
            {
                Console.SetError(error);
            }

            Assert.Contains("MOM: Start Eeu ace13 Warn", captured.ToString());
            // The first call asks the host and applies nothing; passing false applies the profile
            // at once.
            Assert.Equal("2", Samples(0).Value);
            Client.ApplyNamedProfile("Warn", false);
            Assert.Equal("4", Samples(0).Value);
        }

        [Fact]
        public void ApplyNamedProfileLaunchesItsApplicationThreeSecondsAfterTheLastApply()
        {
            Start();
            string marker = Path.Combine(Root, "launched");
            string script = Path.Combine(Root, "app.sh");
            // Each run of the script appends one line to the marker file; chmod makes the script
            // executable, which needs a Unix-like system with sh.
            File.WriteAllText(script, "#!/bin/sh\ndate +%s.%N >> " + marker + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = "Launch", ApplicationLaunch = true, Application = script });

            // Applies happen at 0 s and 2 s. At 4 s there is still no launch, even though 3 s have
            // passed since the first apply, so the second apply restarted the wait. At 6.5 s, 4.5
            // s after the last apply, a single line means one launch for both applies.
            Client.ApplyNamedProfile("Launch");
            Thread.Sleep(2000);
            Client.ApplyNamedProfile("Launch");
            Thread.Sleep(2000);
            Assert.False(File.Exists(marker));
            Thread.Sleep(2500);
            Assert.Single(File.ReadAllLines(marker));
        }

        [Fact]
        public void ApplyNamedProfileIgnoresUnknownNamesButTheCasteFormThrows()
        {
            Start();

            Client.ApplyNamedProfile("Nope");
            Client.ApplyNamedProfile("Nope", true);
            // The three-argument form with a null caste and adapter is expected to throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Client.ApplyNamedProfile("Nope", null, null));
        }

        [Fact]
        public void DeleteNamedProfileRemovesItsEntryFileAndShortcut()
        {
            Start();
            CreateProfile("Mine", true);

            Client.DeleteNamedProfile("Mine");

            Assert.Empty(Names());
            Assert.False(File.Exists(Data("Profiles/Mine.xml")));
            Assert.False(File.Exists(Link("Mine")));
            Assert.Null(LoadXml(Data("NamedProfilesIndex.xml")).SelectSingleNode("//NamedProfileDescriptor"));
            // Deleting the same name again is refused, and a null name gives
            // ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => Client.DeleteNamedProfile("Mine"));
            Assert.Throws<ArgumentNullException>(() => Client.DeleteNamedProfile(null));
        }

        [Fact]
        public void ApplyLogonProfileToAdapterAddsANewAdapterAndGivesAKnownOneItsLogonValues()
        {
            Start();
            // Making the absent second adapter present stands for a new adapter appearing.
            Runtime.GetCaste("Graphics").Adapters[1].Present = true;

            Client.ApplyLogonProfileToAdapter("Graphics", "Adapter1");
            Samples(1).Value = "6";
            ApplyRuntime();
            WaitForSaver();
            Assert.Equal("6", Value(LoadXml(Data("WSProfiles.xml")), "//Adapter[@name='" + Udid1 + "']//Property[@name='Samples']"));

            // A fresh runtime brings back Samples 0 and an absent adapter, so the call below has
            // to restore 6 from the saved logon profile.
            Start();
            Assert.Equal("0", Samples(1).Value);
            Runtime.GetCaste("Graphics").Adapters[1].Present = true;
            Client.ApplyLogonProfileToAdapter("Graphics", "Adapter1");
            Assert.Equal("6", Samples(1).Value);

            // An unknown adapter or caste gives InvalidOperationException; a null caste gives
            // ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => Client.ApplyLogonProfileToAdapter("Graphics", "Nope"));
            Assert.Throws<InvalidOperationException>(() => Client.ApplyLogonProfileToAdapter("Nope", "Adapter1"));
            Assert.Throws<ArgumentNullException>(() => Client.ApplyLogonProfileToAdapter(null, "Adapter1"));
        }

        [Fact]
        public void GetCcaaCompositionHoldsTheNonDefaultValuesOfEveryCaste()
        {
            Start();

            XmlDocument composition = new XmlDocument();
            composition.LoadXml(Client.GetCcaaComposition(ProfileControllingOptions.NamedProfile));

            // Only these three properties are expected, in document order; aspects sit directly
            // under the caste, with no Adapter element between them.
            Assert.Equal(new[] { "ForceDetect", "Resolution", "Samples" }, composition.SelectNodes("//Property").Cast<XmlElement>().Select(n => n.GetAttribute("name")));
            Assert.NotNull(composition.SelectSingleNode("/Composition/Caste[@name='Video']"));
            Assert.NotNull(composition.SelectSingleNode("/Composition/Caste[@name='Graphics']/Aspect[@name='DisplaysManager']"));
            Assert.Throws<InvalidOperationException>(() => Client.GetCcaaComposition(ProfileControllingOptions.LogonProfile));
        }

        [Fact]
        public void RemoveProfileShortcutsKeepsOnlyThoseOfProfilesAndClearsTheMarker()
        {
            Predefined("Game");
            Start();
            // The empty Old.lnk has no profile behind it, and the marker is set so that its
            // clearing can be seen.
            File.WriteAllText(Link("Old"), "");
            Settings.WriteSetting(new[] { "CLI" }, "LogonProfileChanged", "FullProfileLoadRequired");

            Client.RemoveProfileShortcuts();

            Assert.False(File.Exists(Link("Old")));
            Assert.True(File.Exists(Link("Game")));
            Assert.Null(Settings.ReadSetting(new[] { "CLI" }, "LogonProfileChanged"));
            Client.DeleteNamedProfile("Game");
            // After Game is deleted, no profile shortcut is left, and the call removes the Presets
            // folder too.
            Client.RemoveProfileShortcuts();
            Assert.False(Directory.Exists(Path.GetDirectoryName(Link("Game"))));
        }

        [Fact]
        public void RevertUserChangesInImportedProfilesImportsThemAfresh()
        {
            // Broken has an unclosed element, so the revert has to get past it and leave it out.
            PredefinedWith("Broken", "<Caste name='Graphics'>");
            Predefined("Game");
            Start();
            Client.DeleteNamedProfile("Game");
            // Game is replaced by a user-marked version, and Mine is a profile the user made; the
            // revert restores Game as shipped and keeps Mine.
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = "Game", Description = "mine", ModifiedByUser = true });
            CreateProfile("Mine");

            Client.RevertUserChangesInImportedProfiles();

            NamedProfileDescriptor[] profiles = Client.GetNamedProfiles();
            Assert.Equal(new[] { "Game", "Mine" }, Array.ConvertAll(profiles, d => d.Name).OrderBy(n => n));
            Assert.Equal("Eight-sample anti-aliasing and full power", Array.Find(profiles, d => d.Name == "Game").Description);
            Assert.Equal("8", Value(LoadXml(Data("Profiles/Game.xml")), "//Property[@name='Samples']"));
        }

        [Fact]
        public void EveryDescriptorFieldSurvivesARestart()
        {
            Start();
            // Every descriptor field is set away from its default except HasDesktopShortcut, which
            // is expected back as false.
            ApplicationsShutdown shutdown = new ApplicationsShutdown
            {
                IgnoreApplicationInFocus = true,
                ApplicationsShutdownExempts = new Dictionary<string, ApplicationShutdownExempt> { { "xclock", new ApplicationShutdownExempt { FileName = "xclock", Path = "/usr/bin" } } }
            };
            Client.CreateNamedProfile(new NamedProfileDescriptor
            {
                Name = "Full", Description = "all", Application = "/bin/true", ApplicationLaunch = true, AppearesInJumplist = true,
                ModifiedByUser = true, AppearesInProfilesMenu = true, ShowWarningWhenApplied = true,
                Composition = new[] { new NamedProfileAdapterComposition { CasteName = "Graphics", AdapterName = Udid0, FriendlyName = "First", Aspects = new[] { "Graphics3D" } } },
                LocalizedDisplayNames = new Dictionary<string, string> { { "de-DE", "Voll" } },
                LocalizedDisplayDescriptions = new Dictionary<string, string> { { "de-DE", "alles" } },
                ApplicationsShutdown = shutdown
            });

            // The new manager can only know the profile from what the first one wrote to disk.
            Start();

            NamedProfileDescriptor d = Client.GetNamedProfiles()[0];
            Assert.Equal(new object[] { "Full", "all", "/bin/true", true, true, true, true, true, false },
                         new object[] { d.Name, d.Description, d.Application, d.ApplicationLaunch, d.AppearesInJumplist, d.ModifiedByUser, d.AppearesInProfilesMenu, d.ShowWarningWhenApplied, d.HasDesktopShortcut });
            NamedProfileAdapterComposition c = Assert.Single(d.Composition);
            Assert.Equal(new object[] { "Graphics", Udid0, "First", "Graphics3D" }, new object[] { c.CasteName, c.AdapterName, c.FriendlyName, Assert.Single(c.Aspects) });
            Assert.Equal("Voll", d.LocalizedDisplayNames["de-DE"]);
            Assert.Equal("alles", d.LocalizedDisplayDescriptions["de-DE"]);
            Assert.True(d.ApplicationsShutdown.IgnoreApplicationInFocus);
            Assert.Equal("/usr/bin", d.ApplicationsShutdown.ApplicationsShutdownExempts["xclock"].Path);
        }

        [Fact]
        public void TheLogonProfileFollowsTheSettingsAndIsAppliedOnTheNextStart()
        {
            Start();
            // The change reaches WSProfiles.xml only after ApplyRuntime and the saver's wait; the
            // next Start, on a fresh runtime back at 2, then applies the saved 6.
            Samples(0).Value = "6";
            ApplyRuntime();
            WaitForSaver();

            Assert.Equal("6", Value(LoadXml(Data("WSProfiles.xml")), "//Adapter[@name='" + Udid0 + "']//Property[@name='Samples']"));
            Start();
            Assert.Equal("6", Samples(0).Value);
        }

        [Fact]
        public void WithLazyStartTheFirstRealChangeMarksTheLogonProfile()
        {
            Settings.WriteSetting(new[] { "CLI" }, "LazyStart", "LogonProfile");
            Start();

            // Setting Samples to its current value of 2, and changing the MMVideo aspect that
            // profiles leave out, both leave the marker unset.
            Samples(0).Value = "2";
            Live(0, "MMVideo", "Color", "Brightness").Value = "5";
            Assert.Null(Settings.ReadSetting(new[] { "CLI" }, "LogonProfileChanged"));

            Samples(0).Value = "4";
            Assert.Equal("FullProfileLoadRequired", Settings.ReadSetting(new[] { "CLI" }, "LogonProfileChanged"));
        }

        [Fact]
        public void AnUnreadableLogonProfileIsRebuiltFromTheRuntime()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Data("WSProfiles.xml")));
            // An unclosed element makes the saved logon profile unreadable; after Start the saver
            // writes a readable one from the runtime.
            File.WriteAllText(Data("WSProfiles.xml"), "<Profile><Caste name='Graphics'>");

            Start();
            WaitForSaver();

            Assert.Equal("2", Value(LoadXml(Data("WSProfiles.xml")), "//Adapter[@name='" + Udid0 + "']//Property[@name='Samples']"));
        }

        [Fact]
        public void CleanUpUnpublishesTheComponent()
        {
            Start();

            // Dispose calls CleanUp on this same manager again afterwards.
            Manager.CleanUp();

            Assert.Null(Communications.ConnectToObject("ProfileManager"));
        }
    }
}
