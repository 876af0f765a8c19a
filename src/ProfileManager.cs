/*
 * Manages the logon profile and the named profiles. The logon profile is one XML document, loaded
 * and pushed into runtime castes at construction or rebuilt from them, and kept bound to runtime
 * objects by builder and importer events. Named profiles are XML files listed in an index file and
 * keyed by name in NamedProfiles_, also the lock for most public calls; predefined files are
 * imported after an install or upgrade or while listed for reimport. Applying a named profile
 * imports its XML into the runtime, may close other applications' windows and can launch the
 * profile's application after a quiet period.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

using ACE_APM_Foundation = PRIRETIA.ACE.APM.Foundation;

using ACE_CLI_Caste = PRIRETIA.ACE.CLI.Caste;
using ACE_CLI_Caste_Graphics = PRIRETIA.ACE.CLI.Caste.Graphics;
using ACE_CLI_Caste_Shared = PRIRETIA.ACE.CLI.Caste.Graphics.Shared;
using ACE_CLI_Foundation = PRIRETIA.ACE.CLI.Foundation;
using ACE_CLI_Foundation_Private = PRIRETIA.ACE.CLI.Foundation.Private;
using ACE_CLI_Foundation_Private_XML = PRIRETIA.ACE.CLI.Foundation.Private.XML;

using ACE_LOG_Foundation = PRIRETIA.ACE.LOG.Foundation;
using ACE_LOG_Foundation_Private = PRIRETIA.ACE.LOG.Foundation.Private;

using ACE_LocalizationFoundation_Private = PRIRETIA.ACE.Localization.Foundation.Private;

using ACE_NEWAEM_Foundation = PRIRETIA.ACE.NEWAEM.Foundation;

namespace PRIRETIA.ACE.APM.Server
{
    public partial class ProfileManager : ACE_LOG_Foundation.MBRO, PRIRETIA.ACE.APM.Foundation.IProfileManager
    {
        #region Consts
            /// <summary>
            /// Index of named profile descriptors under the local app data path;
            /// SaveNamedProfileIndex rewrites it after every create, delete and successful import,
            /// and LoadNamedProfilesIndex reads it at construction.
            /// </summary>
            private static readonly string NAMED_PROFILES_INDEX_FILE_NAME = "NamedProfilesIndex.xml";

            /// <summary>
            /// Logon profile file under the local app data path; unlike named profiles it is
            /// written through an XmlDocumentSaver rather than saved directly.
            /// </summary>
            private static readonly string LOGON_PROFILE_FILE_NAME = "WSProfiles.xml";

            private static readonly string PROFILE_TAG = "Profile";

            private static readonly string COMPOSITION_TAG = "Composition";

            private static readonly string APPLICATION_SHUTDOWN_EXEMPTS_TAG = "ApplicationShutdownExempts";
            private static readonly string APPLICATIONS_SHUTDOWN_TAG = "ApplicationsShutdown";
            private static readonly string IGNORE_APPLICATION_INFOCUS_TAG = "IgnoreApplicationInFocus";

            private static readonly string CASTE_TAG = "Caste";

            private static readonly string NAME_ATTRIBUTE = "name";

            private static readonly string CULTURE_ATTRIBUTE = "culture";
            private static readonly string NAME_TAG = "Name";

            private static readonly string ADAPTER_TAG = "Adapter";

            private static readonly string GROUPS_TAG = "Groups";
            /// <summary>
            /// Delay in milliseconds handed to the XmlDocumentSaver of the logon document.
            /// </summary>
            private static readonly int SAVER_WAIT_MLS = 2000;

            private static readonly string ASPECT_TAG = "Aspect";

            /// <summary>
            /// Quiet period in milliseconds the launcher thread waits before starting a profile's
            /// application; each further apply or component update during the wait restarts it.
            /// </summary>
            private static readonly int LAUNCHER_WAIT_MLS = 3000;

            /// <summary>
            /// Root element name of the index file; DeserializeNamedProfiles returns no descriptors
            /// for a file whose root has any other name.
            /// </summary>
            private static readonly string ARRAY_OF_NAMED_PROFILE_DESCRIPTOR = "ArrayOfNamedProfileDescriptor";
            private static readonly string NAMED_PROFILE_DESCRIPTOR_TAG = "NamedProfileDescriptor";
            private static readonly string APPLICATION_LAUNCH_TAG = "ApplicationLaunch";
            private static readonly string DESCRIPTION_TAG = "Description";
            private static readonly string APPLICATION_TAG = "Application";
            private static readonly string FILE_NAME_TAG = "FileName";
            private static readonly string PATH_TAG = "Path";
            private static readonly string APPEARES_IN_JUMPLIST_TAG = "AppearesInJumplist";
            private static readonly string HAS_DESKTOP_SHORTCUT_TAG = "HasDesktopShortcut";
            private static readonly string APPEARES_IN_PROFILES_MENU_TAG = "AppearesInProfilesMenu";
            private static readonly string SHOW_WARNING_WHEN_APPLIED = "ShowWarningWhenApplied";

            private static readonly string NAMED_PROFILE_ADAPTER_COMPOSITION_TAG = "NamedProfileAdapterComposition";
            private static readonly string CASTE_NAME_TAG = "CasteName";
            private static readonly string ADAPTER_NAME_TAG = "AdapterName";
            private static readonly string FRIENDLY_NAME_TAG = "FriendlyName";
            private static readonly string ASPECTS_TAG = "Aspects";
            private static readonly string STRING_TAG = "string";
            private static readonly string PROFILE_NAME = "ProfileName";
            private static readonly string APPLY_TYPE = "ApplyType";
            private static readonly string AT_LOGON = "AtLogon";
            private static readonly string LOCALIZED_DISPLAY_NAMES = "LocalizedDisplayNames";
            private static readonly string LOCALIZED_DISPLAY_DESCRIPTIONS = "LocalizedDisplayDescriptions";
            private static readonly string MODIFIED_BY_USER = "ModifiedByUser";

            /// <summary>
            /// Locations under the settings root: Reimport holds value name = profile name and data
            /// = predefined file path, Hide is read by value name only, and APM holds
            /// LastImportedVersion.
            /// </summary>
            private static readonly string[] REIMPORT_PROFILES_REG_LOCATION = { "APM", "Reimport" };
            private static readonly string[] HIDDEN_PROFILES_REG_LOCATION = { "APM", "Hide" };
            private static readonly string[] APM_REG_LOCATION = { "APM" };

            /// <summary>
            /// Lower-case process names added to every shutdown exemption list without a path, so
            /// their windows are kept unless the profile's own entry under that name carries a path
            /// that does not match.
            /// </summary>
            private static readonly string EXPLORER = "explorer";
            private static readonly string CCC = "ccc";
            /// <summary>
            /// Window message posted to each window selected for closing.
            /// </summary>
            private static readonly int WM_CLOSE = 16;

            /// <summary>
            /// Package names given to Settings.ReadPackage; their install locations give the
            /// predefined profiles folder, the branding profiles folder and the folder holding
            /// CLI.exe and the runtime assembly.
            /// </summary>
            private static readonly string Core_Static_Name = "Core-Static";
            private static readonly string Branding_Name = "Branding";

            /// <summary>
            /// Machine registry key holding the StartProgramFolder value; a 64-bit process reads
            /// the wow6432node path instead.
            /// </summary>
            private static readonly string PRIRETIA_REG_ROOT32 = "software\\PRIRETIA";
            private static readonly string PRIRETIA_REG_ROOT64 = "software\\wow6432node\\PRIRETIA";
            private static readonly string START_PROGRAM_FOLDER = "StartProgramFolder";

            /// <summary>
            /// Setting under CLI whose mere presence marks that the logon profile changed in a way
            /// needing a full load; CCCSettingsChanged writes it and RemoveProfileShortcuts deletes
            /// it.
            /// </summary>
            private static readonly string FULL_PROFILE_CHANGED = "LogonProfileChanged";
            /// <summary>
            /// LazyStart setting under CLI; only the value LogonProfile turns on the optimized mode
            /// in which edits to the logon XML are watched.
            /// </summary>
            private static readonly string LazyStartValueName = "LazyStart";
            private static readonly string Start_Name = "Start";

            /// <summary>
            /// Arguments passed to CallMOM, followed by the profile name, when a profile flagged
            /// ShowWarningWhenApplied is applied with the message enabled.
            /// </summary>
            private static readonly string EEU_NAME = "Eeu";
            private static readonly string EEU_ACE13_NAME = "ace13";
            private static readonly string RUNTIME_NAME = "Runtime";
            private static readonly string PROFILEMANAGER_NAME = "ProfileManager";
            private static readonly string CLI_NAME = "CLI";
            private static readonly string WIN8_NAME = "Win8";
            /// <summary>
            /// Setting that, when true, suppresses shortcut creation; it is read from
            /// Runtime\ProfileManager or from its Win8 subkey depending on the OS version.
            /// </summary>
            private static readonly string HIDEPROFILESHORTCUT_NAME = "HideProfileShortcut";
        #endregion Consts

        #region Fields
            /// <summary>
            /// Logon profile document, created in the constructor and used by
            /// ApplyLogonProfileToAdapter, ComponentUpdated saves and the change watcher.
            /// </summary>
            private ProfileDocument UserLoginProfile_ = null;
            private ACE_CLI_Foundation.HComponent Runtime_ = null;
            private bool Published_ = false;
            /// <summary>
            /// Named profiles keyed by descriptor Name, and the lock object for index, import,
            /// apply, create and delete work. It is assigned by InitializeNamedProfilesIndex, so
            /// the constructor must run that before any call locks on it.
            /// </summary>
            private Dictionary<string, NamedProfileRecord> NamedProfiles_ = null;
            private string NamedIndexFileLocation_ = null;

            private ACE_NEWAEM_Foundation.IEventManager EventManager_ = null;
            /// <summary>
            /// Record under construction in CreateNamedProfile; it is non-null only inside that
            /// call, and the builder filter handlers do nothing while it is null.
            /// </summary>
            private NamedProfileRecord CreatedNamedProfile_ = null;
            /// <summary>
            /// Last adapter kept by the adapter filter during creation; the aspect filter looks up
            /// this adapter's composition to decide which of the following aspects to keep.
            /// </summary>
            private ACE_CLI_Foundation.SAdapter CreateNamedProfileLastAdapter_ = null;

            /// <summary>
            /// Application path queued by a full named apply; it is handed to a new launcher thread
            /// and cleared in the same locked step.
            /// </summary>
            private string ApplicationToLaunch_ = null;
            /// <summary>
            /// LauncherRunning_, LauncherEvent_ and ApplicationToLaunch_ are read and written under
            /// LauncherLock_, which the launcher thread also takes before starting the application.
            /// </summary>
            private bool LauncherRunning_ = false;
            private object LauncherLock_ = new object();
            private AutoResetEvent LauncherEvent_ = null;
            private string PredefinedProfilesFolder_ = null;
            private string BrandingProfilesFolder_ = null;

            private string ProfilesShortcutsLocation_ = null;
            /// <summary>
            /// Raw value of the full-profile-changed setting from the most recent
            /// IsFullProfileChanged call; null means the setting was absent.
            /// </summary>
            private string FullProfileChangedValue_ = null;
            private string LazyStartValue_ = null;
            /// <summary>
            /// FullProfileChanged_ is fixed at construction; when it is false and LazyStart is
            /// LogonProfile, the constructor hooks CCCSettingsChanged and records it in
            /// SubscribedToXMLEvents_ so CleanUp knows to unhook it.
            /// </summary>
            private bool FullProfileChanged_ = false;
            private bool SubscribedToXMLEvents_ = false;
            private bool UseOptimizedCCC_ = false;
        #endregion Fields

        #region Properties
            /// <summary>
            /// Builds Programs\&lt;folder&gt;\&lt;Presets&gt; once and caches it, where folder is
            /// the StartProgramFolder machine value and the localized dashboard title is the
            /// default when the key or value is missing. Example: value Tools gives
            /// Programs\Tools\Presets.
            /// </summary>
            private string ProfilesShortcutsLocation
            {
                get
                {
                    if (ProfilesShortcutsLocation_ == null)
                    {
                        string p = ACE_LocalizationFoundation_Private.Dashboard.CCCTitle;
                        string programsDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                        // IntPtr.Size of 8 means a 64-bit process, whose 32-bit registry view lies
                        // under wow6432node.
                        string profileManager = (IntPtr.Size == 8) ? PRIRETIA_REG_ROOT64 : PRIRETIA_REG_ROOT32;

                        RegistryKey profileManagerKey = Registry.LocalMachine.OpenSubKey(profileManager);

                        if (profileManagerKey != null)
                        {
                            p = profileManagerKey.GetValue(START_PROGRAM_FOLDER, p) as string;
                        }
                        ProfilesShortcutsLocation_ = Path.Combine(programsDir, p);
                        ProfilesShortcutsLocation_ = Path.Combine(ProfilesShortcutsLocation_, ACE_LocalizationFoundation_Private.Dashboard.Presets);
                    }

                    return ProfilesShortcutsLocation_;
                }
            }

            /// <summary>
            /// Profiles folder inside the branding package. It is cached only once resolved, so
            /// while the package has no location each access reads the package again and returns
            /// null.
            /// </summary>
            private string BrandingProfilesFolder
            {
                get
                {
                    if (BrandingProfilesFolder_ == null)
                    {
                        ACE_LOG_Foundation_Private.PackageInfo bInfo = ACE_LOG_Foundation_Private.Settings.ReadPackage(Branding_Name);

                        if ((bInfo.Location != null) && (bInfo.Location != string.Empty))
                        {
                            BrandingProfilesFolder_ = Path.Combine(bInfo.Location, @"Profiles");
                        }
                    }

                    return BrandingProfilesFolder_;
                }
            }

            /// <summary>
            /// Sibling Profiles folder of the core-static package, i.e. location\..\Profiles; when
            /// the package has no location the error is logged on each access until one is found.
            /// </summary>
            private string PredefinedProfilesFolder
            {
                get
                {
                    if (PredefinedProfilesFolder_ == null)
                    {
                        ACE_LOG_Foundation_Private.PackageInfo pInfo = ACE_LOG_Foundation_Private.Settings.ReadPackage(Core_Static_Name);

                        if ((pInfo.Location != null) && (pInfo.Location != string.Empty))
                        {
                            PredefinedProfilesFolder_ = Path.Combine(pInfo.Location, @"..\Profiles");
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: no core-static found");
                        }
                    }

                    return PredefinedProfilesFolder_;
                }
            }

            /// <summary>
            /// Starts true so the first read compares versions; once the field is false it is
            /// returned without any registry read.
            /// </summary>
            private bool FirstLaunchAfterCCCInstallOrUpgrade_ = true;

            /// <summary>
            /// True when the installed version differs from LastImportedVersion or none was
            /// recorded. The version comes from the root Version setting, else from the runtime
            /// assembly; if neither gives one, the flag stays true. The setter persists changes:
            /// false records the current version, true deletes the recorded one.
            /// </summary>
            private bool FirstLaunchAfterCCCInstallOrUpgrade
            {
                get
                {
                    if (FirstLaunchAfterCCCInstallOrUpgrade_)
                    {
                        string version = ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[0], "Version");

                        if (version == null)
                        {
                            version = GetVersionUsingAssembly();
                        }

                        if (version != null)
                        {
                            string lastVersion = ACE_LOG_Foundation_Private.Settings.ReadSetting(APM_REG_LOCATION, "LastImportedVersion");
                            FirstLaunchAfterCCCInstallOrUpgrade_ = ((lastVersion == null) || (!lastVersion.Equals(version)));
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: Failed to get version");
                        }
                    }

                    return FirstLaunchAfterCCCInstallOrUpgrade_;
                }

                set
                {
                    // The registry is touched only when the cached flag actually changes;
                    // assigning the current value writes nothing.
                    if (FirstLaunchAfterCCCInstallOrUpgrade_ != value)
                    {
                        if (value)
                        {
                            ACE_LOG_Foundation_Private.Settings.DeleteSetting(APM_REG_LOCATION, "LastImportedVersion");
                        }
                        else
                        {
                            string version = ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[0], "Version");

                            if (version == null)
                            {
                                version = GetVersionUsingAssembly();
                            }

                            if (version != null)
                            {
                                ACE_LOG_Foundation_Private.Settings.WriteSetting(APM_REG_LOCATION, "LastImportedVersion", version);
                            }
                            else
                            {
                                ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: Failed to get version");
                            }
                        }
                    }

                    FirstLaunchAfterCCCInstallOrUpgrade_ = value;
                }
            }

            /// <summary>
            /// Combined once from the local app data path and cached; NamedIndexFileExists checks
            /// this path on disk at each call.
            /// </summary>
            private string NamedIndexFileLocation
            {
                get
                {
                    if (NamedIndexFileLocation_ == null)
                    {
                        NamedIndexFileLocation_ = Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, NAMED_PROFILES_INDEX_FILE_NAME);
                    }

                    return NamedIndexFileLocation_;
                }
            }

            private bool NamedIndexFileExists
            {
                get
                {
                    return File.Exists(NamedIndexFileLocation);
                }
            }

            /// <summary>
            /// Connects to the object published as AEM on first use and caches it; if the cast
            /// yields null, the next access tries to connect again.
            /// </summary>
            private ACE_NEWAEM_Foundation.IEventManager EventManager
            {
                get
                {
                    if (EventManager_ == null)
                    {
                        EventManager_ = ACE_LOG_Foundation.Communications.ConnectToObject("AEM") as ACE_NEWAEM_Foundation.IEventManager;
                    }

                    return EventManager_;
                }
            }
        #endregion Properties

        #region External
            /// <summary>
            /// Win32 imports for closing windows: EnumWindows drives EnumerateWindows through the
            /// EnumWindowsProc delegate, and PostMessage queues WM_CLOSE without waiting for the
            /// window to act on it.
            /// </summary>
            [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
            private static extern IntPtr GetForegroundWindow();
            
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern int PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
            
            [DllImport("user32.dll")]
            private static extern int EnumWindows(EnumWindowsProc ewp, int lParam);
            
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern bool IsWindowVisible(IntPtr hWnd);

            /// <summary>
            /// Returns the window's thread id, zero on failure, and writes the owning process id;
            /// callers treat zero as failure and skip the window.
            /// </summary>
            [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
            private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);
        #endregion External

            /// <summary>
            /// Order matters: the named index must exist before ImportProfiles checks and replaces
            /// entries in it, the logon document is loaded or rebuilt and applied before the
            /// runtime Apply with AtLogon true, and the object is published last once all state is
            /// ready.
            /// </summary>
            public ProfileManager(ACE_CLI_Foundation.HComponent runtime)
        {
            Runtime_ = runtime;

            InitializeNamedProfilesIndex();

            ImportProfiles();
            UserLoginProfile_ = new ProfileDocument(ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile);

            // Loads WSProfiles.xml and pushes its values into the runtime, or builds a fresh
            // document from the runtime when the file is missing or fails to load.
            InitializeLogonXml(UserLoginProfile_);

            // A recorded full-profile change turns the lazy-start optimization off for this
            // instance, whatever LazyStart says.
            if (IsFullProfileChanged())
            {
                FullProfileChanged_ = true;
            }
            else
            {
                LazyStartValue_ = ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[] { CLI_NAME }, LazyStartValueName);

                if (LazyStartValue_ == "LogonProfile")
                {
                    UseOptimizedCCC_ = true;
                }
            }

            // Change tracking is hooked only in optimized mode; the handler writes the full-load
            // marker on the first edit that counts.
            if (!FullProfileChanged_ && UseOptimizedCCC_)
            {
                SubscribedToXMLEvents_ = true;
                UserLoginProfile_.Xmldocument.NodeChanged += CCCSettingsChanged;
            }
               
            ((ACE_CLI_Foundation.IComponent)Runtime_).ComponentUpdated += new ACE_CLI_Foundation.NotifyComponent(ProfileManager_ComponentUpdated);

            // Logon apply parameters: AtLogon true and ApplyType Now, with no ProfileName; named
            // applies pass a ProfileName and AtLogon false instead.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters[AT_LOGON] = true;
            parameters[APPLY_TYPE] = ACE_CLI_Foundation.ApplyType.Now;

            ((ACE_CLI_Foundation.IComponent)Runtime_).Apply(parameters);

            // Published under the name ProfileManager; CleanUp unpublishes only when this flag is
            // set.
            ACE_LOG_Foundation.Communications.PublishObject(this, "ProfileManager");
            Published_ = true;
        }

        /// <summary>
        /// Watches edits to the logon XML in optimized mode. An edit counts unless old and new
        /// values are equal, or it is the text of an attribute on an element two levels below an
        /// Aspect carrying one of three listed names. A counting edit writes the full-load marker
        /// and unhooks this handler, so the marker is written once per subscription.
        /// </summary>
        private void CCCSettingsChanged(object sender, XmlNodeChangedEventArgs e)
        {
            XmlNode changed = e.Node;
            string aspectName = null;
            bool workSet = true;

            if (e.NewValue.Equals(e.OldValue, StringComparison.Ordinal))
            {
                workSet = false;
            }
            else if ((changed != null) && (changed.NodeType == XmlNodeType.Text) && (changed.ParentNode != null))
            {
                // Walks text, attribute, owner element, that element's parent and its parent in
                // turn; only when the last is an Aspect element is its name attribute read.
                XmlAttribute attribute = changed.ParentNode as XmlAttribute;

                if (attribute != null)
                {
                    XmlElement element = attribute.OwnerElement;

                    if (element != null)
                    {
                        XmlElement parent = element.ParentNode as XmlElement;

                        if (parent != null)
                        {
                            XmlElement aspect = parent.ParentNode as XmlElement;

                            if ((aspect != null) && (aspect.Name == ASPECT_TAG))
                            {
                                aspectName = aspect.GetAttribute(NAME_ATTRIBUTE);

                                if (aspectName != null)
                                {
                                    // Edits under these three aspects are left out of the
                                    // full-load decision.
                                    if ((aspectName == "Radeon3D") ||
                                        (aspectName == "MMVideo") ||
                                        (aspectName == "DisplayColour2"))
                                    {
                                        workSet = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (workSet)
            {
                // IsFullProfileChanged reads this marker back at the next construction;
                // RemoveProfileShortcuts deletes it.
                ACE_LOG_Foundation_Private.Settings.WriteSetting(new string[] { CLI_NAME },
                                                                FULL_PROFILE_CHANGED,
                                                                "FullProfileLoadRequired");

                if (!FullProfileChanged_)
                {
                    UserLoginProfile_.Xmldocument.NodeChanged -= CCCSettingsChanged;
                }
            }
        }

        /// <summary>
        /// Any value at all counts as changed, not only FullProfileLoadRequired; the value read is
        /// also cached in FullProfileChangedValue_.
        /// </summary>
        private bool IsFullProfileChanged()
        {
            FullProfileChangedValue_ = ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[] { CLI_NAME }, FULL_PROFILE_CHANGED);

            if (FullProfileChangedValue_ != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes every file in the shortcuts folder whose name without extension is not a current
        /// profile key, removes the folder once no file is left, and clears the
        /// full-profile-changed marker. Example: Gaming.lnk stays while a Gaming profile exists,
        /// Old.lnk goes when none does. Exceptions are logged and swallowed, so later steps may not
        /// run.
        /// </summary>
        public void RemoveProfileShortcuts()
        {
            try
            {
                lock (NamedProfiles_)
                {
                    if (Directory.Exists(ProfilesShortcutsLocation))
                    {
                        DirectoryInfo profileShortcutsLocation = new DirectoryInfo(ProfilesShortcutsLocation);

                        foreach (FileInfo f in profileShortcutsLocation.GetFiles())
                        {
                            string profileName = Path.GetFileNameWithoutExtension(f.Name);

                            if (NamedProfiles_.ContainsKey(profileName) == false)
                            {
                                f.Delete();
                            }
                        }

                        // The directory is read again after the deletions; GetFiles counts only
                        // top-level files, and Delete with recursive true also removes any
                        // subfolders.
                        DirectoryInfo profileShortcutsLocationInfo = new DirectoryInfo(ProfilesShortcutsLocation);

                        if ((profileShortcutsLocationInfo.GetFiles()).GetLength(0) == 0)
                        {
                            Directory.Delete(ProfilesShortcutsLocation, true);
                        }
                    }

                    // The marker is cleared under the same lock, after the shortcut cleanup.
                    if (IsFullProfileChanged())
                    {
                        ACE_LOG_Foundation_Private.Settings.DeleteSetting(new string[] { CLI_NAME }, FULL_PROFILE_CHANGED);
                    }
                }               
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e);
            }
        }

        /// <summary>
        /// Deletes each named profile whose name matches a predefined file's descriptor, clears the
        /// reimport list and the recorded version, then imports all predefined profiles again as on
        /// a first launch. Profiles whose names match no predefined descriptor are kept; matching
        /// ones are removed even if the user changed them.
        /// </summary>
        public void RevertUserChangesInImportedProfiles()
        {
            ClearReimportList();
            ACE_LOG_Foundation_Private.Settings.DeleteSetting(APM_REG_LOCATION, "LastImportedVersion");

            lock (NamedProfiles_)
            {
                // The descriptor name inside each file, not the file name, decides which record is
                // deleted; a file that fails to load or holds zero or several descriptors is
                // skipped.
                foreach (KeyValuePair<string, string> kv in GetListOfPredefinedProfiles())
                {
                    XmlDocument profileXml = LoadPredefinedProfileXml(kv.Value);

                    if (profileXml != null)
                    {
                        XmlNodeList descriptors = profileXml.DocumentElement.GetElementsByTagName(NAMED_PROFILE_DESCRIPTOR_TAG);
                        ACE_APM_Foundation.NamedProfileDescriptor d = null;

                        if ((descriptors != null) && (descriptors.Count == 1))
                        {
                            XmlElement namedProfileXml = descriptors[0] as XmlElement;

                            d = Xml2NamedProfileDescriptor(namedProfileXml);
                        }

                        if ((d != null) && NamedProfiles_.ContainsKey(d.Name))
                        {
                            DeleteNamedProfile(d.Name);
                        }
                    }
                }

                RemoveProfileShortcuts();
                // The field is set directly, skipping the setter's registry work; with
                // LastImportedVersion already deleted, the getter's next read reports a first
                // launch, so ImportProfiles takes every predefined file.
                FirstLaunchAfterCCCInstallOrUpgrade_ = true;
                ImportProfiles();
            }
        }

        /// <summary>
        /// Returns the outer XML of a Composition document holding one Caste element per runtime
        /// caste, built with IncludedValues.NonDefaultValues. Only NamedProfile controlling options
        /// are accepted; any other value goes to the error reporter. Castes without a reference are
        /// logged and skipped, and any exception is reported and thrown.
        /// </summary>
        public string GetCcaaComposition(ACE_CLI_Foundation.ProfileControllingOptions controllingOptions)
        {
            if (controllingOptions != ACE_CLI_Foundation.ProfileControllingOptions.NamedProfile)
            {
                ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("Wrong controlling options");
            }

            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder = new ACE_CLI_Foundation_Private.CCAAXmlBuilder(controllingOptions,
                                                                            ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.NonDefaultValues,
                                                                            true,
                                                                            true,
                                                                            true,
                                                                            false,
                                                                            true,
                                                                            true,
                                                                            true);

                XmlElement rootXml = xmlDoc.CreateElement(COMPOSITION_TAG);
                xmlDoc.AppendChild(rootXml);

                ACE_CLI_Foundation.XCastesBase castes = Runtime_.CasteList;

                for (int i = 0; i < castes.Count; i++)
                {
                    ACE_CLI_Foundation.XCasteBase caste = castes.Get(i);

                    if ((caste == null) || (caste.RefCaste == null))
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("GetCcaaComposition: caste not found.");
                        continue;
                    }

                    // A null result from the builder adds nothing for that caste, including the
                    // extra aspect element below.
                    XmlElement casteXml = xmlBuilder.BuildCasteXml(xmlDoc, caste.RefCaste.SCaste);
                    if (casteXml != null)
                    {
                        rootXml.AppendChild(casteXml);

                        // Graphics castes also get an empty Aspect element named DisplaysManager.
                        if (caste.RefCaste.SCaste is ACE_CLI_Caste_Shared.SGraphicsCaste)
                        {
                            XmlElement aspectXml = casteXml.OwnerDocument.CreateElement(ASPECT_TAG);
                            aspectXml.SetAttribute(NAME_ATTRIBUTE, ACE_CLI_Caste_Shared.SGraphicsCaste.DisplaysManager_Name);

                            casteXml.AppendChild(aspectXml);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.ReportExceptionAndThrowException(e);
            }

            return xmlDoc.OuterXml;
        }


        /// <summary>
        /// Removes the record and rewrites the index before deleting the profile file and its
        /// shortcut, so a failure deleting the file still leaves the index without the entry. A
        /// null name or unknown profile goes to the error reporter; exceptions inside the lock are
        /// reported and thrown.
        /// </summary>
        public void DeleteNamedProfile(string profileName)
        {
            if (profileName == null)
            {
                ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("profileName");
            }

            lock (NamedProfiles_)
            {
                try
                {
                    if (NamedProfiles_.ContainsKey(profileName) == false)
                    {
                        ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("No such named profile.");
                    }

                    NamedProfileRecord namedProfileRecord = NamedProfiles_[profileName];
                    NamedProfiles_.Remove(profileName);
                    SaveNamedProfileIndex();

                    ProfileDocument profileDocument = namedProfileRecord.Document;

                    // A missing file is only logged; the message names the profile rather than the
                    // path.
                    if (profileDocument.FileExists)
                    {
                        File.Delete(profileDocument.FileLocation);
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError(string.Format("File {0} does not exist", profileName));
                    }

                    // Removes the shortcut only for descriptors flagged HasDesktopShortcut; its
                    // own errors are logged and not thrown.
                    DeleteProfileShortcut(namedProfileRecord.Descriptor);
                }
                catch (Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.ReportExceptionAndThrowException(exception);
                }
            }
        }

        /// <summary>
        /// Same as the two-argument overload with the warning enabled.
        /// </summary>
        public void ApplyNamedProfile(string profileName)
        {
            ApplyNamedProfile(profileName, true);
        }

        /// <summary>
        /// Unknown names and records without a descriptor are ignored here, unlike the
        /// three-argument overload, which throws. When the descriptor asks for a warning and
        /// needToShowMessage is true, CallMOM is invoked with the profile name and this method
        /// returns without applying anything.
        /// </summary>
        public void ApplyNamedProfile(string profileName, bool needToShowMessage)
        {
            if (NamedProfiles_.ContainsKey(profileName))
            {
                NamedProfileRecord profile = NamedProfiles_[profileName];

                if (profile.Descriptor != null)
                {
                    if (profile.Descriptor.ShowWarningWhenApplied && needToShowMessage)
                    {
                        ACE_LOG_Foundation.Communications.CallMOM(new string[] { Start_Name, EEU_NAME, EEU_ACE13_NAME, profileName });
                    }
                    else
                    {
                        ApplyNamedProfile(profileName, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the profile file on first use, imports it into the runtime, optionally limited to
        /// one caste and/or one adapter, then runs the runtime Apply with the profile name. Window
        /// closing and the delayed launcher follow, all under the NamedProfiles_ lock. A missing
        /// profile or file goes to the error reporter before anything is applied.
        /// </summary>
        public void ApplyNamedProfile(string profileName, string appliedCaste, string appliedAdapter)
        {
            lock (NamedProfiles_)
            {
                if (NamedProfiles_.ContainsKey(profileName) == false)
                {
                    ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("No profile");
                }

                NamedProfileRecord namedProfileRecord = NamedProfiles_[profileName];

                ProfileDocument profileDocument = namedProfileRecord.Document;
                if (profileDocument.FileExists == false)
                {
                    ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("Named profile file is not found.");
                }

                try
                {
                    // Loaded means the cached document has child nodes; since the record holds its
                    // document weakly, a collected one comes back empty and is read from disk
                    // again here.
                    if (profileDocument.Loaded == false)
                    {
                        profileDocument.Load();
                    }

                    ApplyProfileXml(profileDocument, appliedCaste, appliedAdapter);

                    // Only a full apply queues the application; for example
                    // ApplyNamedProfile(name, "X", null) imports caste X but launches nothing.
                    if (namedProfileRecord.Descriptor.ApplicationLaunch && appliedCaste == null && appliedAdapter == null)
                    {
                        ApplicationToLaunch_ = namedProfileRecord.Descriptor.Application;
                    }

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters[PROFILE_NAME] = profileName;
                    parameters[APPLY_TYPE] = ACE_CLI_Foundation.ApplyType.Now;
                    parameters[AT_LOGON] = false;

                    ((ACE_CLI_Foundation.IComponent)Runtime_).Apply(parameters);

                    // A null ApplicationsShutdown or a null exempt list means no windows are
                    // closed.
                    ShutdownApplications(namedProfileRecord.Descriptor.ApplicationsShutdown);
                    StartNamedProfileApplicationWithDelay();
                }
                catch (Exception e)
                {
                    ACE_LOG_Foundation.LogMessages.ReportExceptionAndThrowException(e);
                }
            }
        }

        /// <summary>
        /// Returns new descriptor objects built from each stored one, so callers do not get the
        /// stored instances; order follows dictionary enumeration and an empty dictionary gives an
        /// empty array.
        /// </summary>
        public ACE_APM_Foundation.NamedProfileDescriptor[] GetNamedProfiles()
        {
            ACE_APM_Foundation.NamedProfileDescriptor[] namedProfiles = null;

            lock (NamedProfiles_)
            {
                namedProfiles = new ACE_APM_Foundation.NamedProfileDescriptor[NamedProfiles_.Count];

                int i = 0;
                foreach (NamedProfileRecord rec in NamedProfiles_.Values)
                {
                    namedProfiles[i++] = new ACE_APM_Foundation.NamedProfileDescriptor(rec.Descriptor);
                }
            }

            return namedProfiles;
        }

        /// <summary>
        /// Searches runtime castes for the first with the LogonProfile flag and PersistentID
        /// casteName, then its first adapter with that flag and PersistentID adapterName, and
        /// applies the logon profile to that pair. The search ends at that first caste even when
        /// none of its adapters match, and then throws No adapter found.
        /// </summary>
        public void ApplyLogonProfileToAdapter(string casteName, string adapterName)
        {
            bool found = false;

            if (casteName == null)
            {
                ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("casteName");
            }

            if (adapterName == null)
            {
                ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("adapterName");
            }

            ACE_CLI_Foundation.XCastesBase castes = Runtime_.CasteList;
            for (int i = 0; i < castes.Count; i++)
            {
                ACE_CLI_Foundation.XCasteBase caste = castes.Get(i);

                if ((caste == null) || (caste.RefCaste == null))
                {
                    ACE_LOG_Foundation.LogMessages.LogError("ApplyLogonProfileToAdapter: caste not found.");
                    continue;
                }

                ACE_CLI_Foundation.SCaste sCaste = caste.RefCaste.SCaste;

                // Flags are tested with a nonzero bitwise AND against LogonProfile, while the
                // SCaste overload requires the masked value to equal LogonProfile.
                if (((sCaste.ProfileControlling & ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile) != 0) &&
                    (sCaste.PersistentID == casteName))
                {
                    int adaptersCount = sCaste.ICaste.GetNumberOfAdapters();

                    for (int j = 0; j < adaptersCount; j++)
                    {
                        ACE_CLI_Foundation.SAdapter sAdapter = sCaste.ICaste.GetSAdapter(j);

                        if (((sAdapter.ProfileControlling & ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile) != 0) &&
                            (sAdapter.PersistentID == adapterName))
                        {
                            ApplyLogonProfileToAdapter(sCaste, sAdapter);
                            found = true;

                            break;
                        }
                    }

                    break;
                }
            }

            if (!found)
            {
                ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("No adapter found");
            }
        }

        /// <summary>
        /// Public entry that checks both objects carry the LogonProfile flag and hands them to the
        /// private overload with the logon document; objects without the flag are ignored without
        /// error. Null arguments and any failure are reported and thrown.
        /// </summary>
        public void ApplyLogonProfileToAdapter(ACE_CLI_Foundation.SCaste sCaste, ACE_CLI_Foundation.SAdapter sAdapter)
        {
            try
            {
                if (sCaste == null)
                {
                    ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("sCaste");
                }

                if (sAdapter == null)
                {
                    ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("sAdapter");
                }

                if (((sCaste.ProfileControlling & ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile) == ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile) &&
                    ((sAdapter.ProfileControlling & ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile) == ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile))
                {
                    ApplyLogonProfileToAdapter(UserLoginProfile_, sCaste, sAdapter);
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.ReportExceptionAndThrowException(e);
            }
        }

        /// <summary>
        /// Builds a named profile from current runtime state. CreatedNamedProfile_ is set first so
        /// the builder filter handlers can read the descriptor's composition; the XML is then built
        /// and saved, the record stored under the descriptor Name, the shortcut created and the
        /// index rewritten. Errors are reported and thrown, and the finally block clears both
        /// creation fields so later builder events are not filtered.
        /// </summary>
        public void CreateNamedProfile(ACE_APM_Foundation.NamedProfileDescriptor namedProfile)
        {
            lock (NamedProfiles_)
            {
                try
                {
                    if (NamedProfiles_.ContainsKey(namedProfile.ToString()))
                    {
                        ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("The profile already exists.");
                    }

                    CreatedNamedProfile_ = new NamedProfileRecord(namedProfile);
                    // includeDisplayOptions is false whenever UseAllCCAASettings is set or any
                    // composition lists the DisplaysManager aspect, since IsDisplayManagerSelected
                    // returns true for either.
                    bool includeDisplayOptions = !IsDisplayManagerSelected(namedProfile);

                    ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder = new ACE_CLI_Foundation_Private.CCAAXmlBuilder(ACE_CLI_Foundation.ProfileControllingOptions.NamedProfile,
                                                                                ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.Ids,
                                                                                false,
                                                                                true,
                                                                                true,
                                                                                true,
                                                                                false,
                                                                                includeDisplayOptions,
                                                                                true);                    

                    // Filter handlers are attached only for a partial profile; with
                    // UseAllCCAASettings every caste, adapter and aspect the builder produces is
                    // kept.
                    if (!CreatedNamedProfile_.Descriptor.UseAllCCAASettings)
                    {
                        xmlBuilder.OnCasteBeingAdded = new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnCasteBeingAdded);
                        xmlBuilder.OnAdapterBeingAdded = new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterBeingAdded);
                        xmlBuilder.OnAspectBeingAdded = new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAspectBeingAdded);
                        xmlBuilder.OnAdapterFeaturesBeingAdded = new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterFeaturesBeingAdded);
                        xmlBuilder.OnCasteFeaturesBeingAdded = new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnCasteFeaturesBeingAdded);
                    }

                    ProfileDocument document = CreatedNamedProfile_.Document;

                    // bindCcaa2Xml is false, so the adapter and property binding handlers are not
                    // attached and runtime objects are not pointed at elements of this named
                    // document.
                    CreateXmlDoc(document, false, xmlBuilder);
                    document.Save();

                    // The stored record is the one whose Document was just saved; it holds that
                    // document only weakly.
                    NamedProfiles_[namedProfile.Name] = CreatedNamedProfile_;

                    CreateProfileShortcut(namedProfile);
                    SaveNamedProfileIndex();
                }
                catch (Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.ReportExceptionAndThrowException(exception);
                }
                finally
                {
                    // Cleared on success and failure alike, so the filter handlers return to doing
                    // nothing.
                    CreatedNamedProfile_ = null;
                    CreateNamedProfileLastAdapter_ = null;
                }
            }
        }

        /// <summary>
        /// Reverses the constructor's registrations: unpublishes, unhooks the logon XML watcher if
        /// it was hooked, and detaches from ComponentUpdated. Removing with a new delegate works
        /// because delegates to the same method and target compare equal.
        /// </summary>
        public void CleanUp()
        {
            EventManager_ = null;
            if (Published_)
            {
                ACE_LOG_Foundation.Communications.UnPublishObject("ProfileManager");
            }

            if (SubscribedToXMLEvents_)
            {
                UserLoginProfile_.Xmldocument.NodeChanged -= CCCSettingsChanged;
            }

            ((ACE_CLI_Foundation.IComponent)Runtime_).ComponentUpdated -= new ACE_CLI_Foundation.NotifyComponent(ProfileManager_ComponentUpdated);
        }

        /// <summary>
        /// Fallback version source: the assembly version of CLI.Component.Runtime.dll in the
        /// core-static folder, loaded into the reflection-only context so none of its code runs.
        /// Returns null on any failure, which callers log.
        /// </summary>
        private string GetVersionUsingAssembly()
        {
            string version = null;

            try
            {
                ACE_LOG_Foundation_Private.PackageInfo cInfo = ACE_LOG_Foundation_Private.Settings.ReadPackage(Core_Static_Name);

                if (cInfo.Location != null)
                {
                    string filePath = Path.Combine(cInfo.Location, "CLI.Component.Runtime.dll");

                    // A missing or unreadable file throws here; the catch below logs it and null
                    // is returned.
                    Assembly assembly = Assembly.ReflectionOnlyLoadFrom(filePath);

                    if (assembly != null)
                    {
                        version = assembly.GetName().Version.ToString();
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("Importing profile: failed to lad dashboard assembly");
                    }
                }
                else
                {
                    ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: no core-static found");
                }
            }
            catch (Exception ex)
            {
                ACE_LOG_Foundation.LogMessages.Exception(ex);
            }

            return version;
        }

        /// <summary>
        /// Imports each file from GetProfilesToImport and rewrites the index once if any import
        /// wrote a profile. The finally block sets the first-launch flag false, which records the
        /// current version as imported even when imports failed or an exception was logged.
        /// </summary>
        private void ImportProfiles()
        {
            try
            {
                List<string> profilesToImport = GetProfilesToImport();

                if (profilesToImport != null)
                {
                    bool needSaveIndex = false;

                    foreach (string profileFileName in profilesToImport)
                    {
                        bool imported = ImportProfile(profileFileName);

                        // needSaveIndex latches: once one import returns true, later false results
                        // leave it true.
                        if (!needSaveIndex)
                        {
                            needSaveIndex = imported;
                        }
                    }

                    if (needSaveIndex)
                    {
                        SaveNamedProfileIndex();
                    }
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e);
            }
            finally
            {
                // Through the property setter, so LastImportedVersion is written only if the
                // cached flag was still true.
                FirstLaunchAfterCCCInstallOrUpgrade = false;
            }
        }

        /// <summary>
        /// On a first launch after install or upgrade, returns every predefined and branding file
        /// not hidden by branding and records each name and path in the reimport list; otherwise
        /// returns only the paths still in that list. Example: A.xml and B.xml with B hidden give
        /// the path of A plus a Reimport value A.
        /// </summary>
        private List<string> GetProfilesToImport()
        {
            List<string> profilesToImport = new List<string>();

            if (FirstLaunchAfterCCCInstallOrUpgrade)
            {
                Dictionary<string, string> predefinedProfiles = GetListOfPredefinedProfiles();

                // Hidden names are matched against file names without extension, case-sensitively
                // through the dictionary's default comparer.
                foreach (string predefinedProfile in GetProfilesHiddenByBranding())
                {
                    if (predefinedProfiles.ContainsKey(predefinedProfile))
                    {
                        predefinedProfiles.Remove(predefinedProfile);
                    }
                } 

                foreach (string profileName in predefinedProfiles.Keys)
                {
                    string profileFile = predefinedProfiles[profileName];

                    profilesToImport.Add(profileFile);
                    AddProfileToReimportList(profileName, profileFile);
                }
            }
            else
            {
                profilesToImport = GetReimportProfilesList();
            }

            return profilesToImport;
        }

        /// <summary>
        /// Returns the data of each Reimport value, which are file paths; an absent location gives
        /// an empty list.
        /// </summary>
        private List<string> GetReimportProfilesList()
        {
            List<string> profilesToReimport = new List<string>();
            ACE_LOG_Foundation_Private.RegistrySetting[] profiles = ACE_LOG_Foundation_Private.Settings.ReadSettings(REIMPORT_PROFILES_REG_LOCATION);

            if (profiles != null)
            {
                foreach (ACE_LOG_Foundation_Private.RegistrySetting rs in profiles)
                {
                    profilesToReimport.Add(rs.Value);
                }
            }

            return profilesToReimport;
        }

        /// <summary>
        /// Value name is the profile name and data the file path; RemoveFromReimportList deletes by
        /// file name without extension, which yields this same name.
        /// </summary>
        private void AddProfileToReimportList(string predefinedProfile, string predefinedProfileFile)
        {
            ACE_LOG_Foundation_Private.Settings.WriteSetting(REIMPORT_PROFILES_REG_LOCATION, predefinedProfile, predefinedProfileFile);
        }

        /// <summary>
        /// Only value names count; the data stored under the Hide location is ignored.
        /// </summary>
        private List<string> GetProfilesHiddenByBranding()
        {
            List<string> hiddenProfiles = new List<string>();
            ACE_LOG_Foundation_Private.RegistrySetting[] profiles = ACE_LOG_Foundation_Private.Settings.ReadSettings(HIDDEN_PROFILES_REG_LOCATION);

            if (profiles != null)
            {
                foreach (ACE_LOG_Foundation_Private.RegistrySetting rs in profiles)
                {
                    hiddenProfiles.Add(rs.Name);
                }
            }

            return hiddenProfiles;
        }


        /// <summary>
        /// Maps file name without extension to full path for every *.xml found recursively under
        /// the predefined folder, then the branding folder. The first file seen for a name is kept,
        /// so a predefined file wins over a branding file of the same name; later duplicates are
        /// logged.
        /// </summary>
        private Dictionary<string, string> GetListOfPredefinedProfiles()
        {
            Dictionary<string, string> predefProfiles = new Dictionary<string, string>();

            // Each read of PredefinedProfilesFolder retries the package lookup while it is still
            // null.
            if (PredefinedProfilesFolder != null && Directory.Exists(PredefinedProfilesFolder))
            {
                string[] files = Directory.GetFiles(PredefinedProfilesFolder, "*.xml", SearchOption.AllDirectories);

                foreach (string f in files)
                {
                    string profileName = Path.GetFileNameWithoutExtension(f);

                    if (!predefProfiles.ContainsKey(profileName))
                    {
                        predefProfiles.Add(profileName, f);
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: duplicate profile " + profileName);
                    }
                }
            }

            if (BrandingProfilesFolder != null && Directory.Exists(BrandingProfilesFolder))
            {
                string[] files = Directory.GetFiles(BrandingProfilesFolder, "*.xml", SearchOption.AllDirectories);

                foreach (string f in files)
                {
                    string profileName = Path.GetFileNameWithoutExtension(f);

                    if (!predefProfiles.ContainsKey(profileName))
                    {
                        predefProfiles.Add(profileName, f);
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: duplicate profile " + profileName);
                    }
                }
            }

            return predefProfiles;
        }

        /// <summary>
        /// Imports one predefined file: reads its descriptor, resolves its castes against the
        /// runtime, wraps them under a new Profile root and saves the result under the descriptor
        /// name. Returns true only when a profile file and record were written; exceptions are
        /// logged and give false.
        /// </summary>
        private bool ImportProfile(string profileFile)
        {
            bool ret = false;
            bool success = true;

            try
            {
                XmlDocument predefinedProfileXml = LoadPredefinedProfileXml(profileFile);
                if (predefinedProfileXml != null)
                {
                    ACE_APM_Foundation.NamedProfileDescriptor descriptor = GetPredefinedProfileDescriptor(predefinedProfileXml);
                    if (descriptor != null)
                    {
                        List<XmlElement> casteXmls;
                        success = GetCasteXmlElements(predefinedProfileXml, out casteXmls);

                        if (casteXmls.Count > 0)
                        {
                            XmlDocument namedProfileXml = CreateDataOfNamedProfile(casteXmls);

                            if (namedProfileXml != null)
                            {
                                lock (NamedProfiles_)
                                {
                                    bool createProfile = true;

                                    // An existing profile of the same name is replaced unless it
                                    // is marked ModifiedByUser. The descriptor loader already
                                    // renamed a name that clashes with a user-modified profile, so
                                    // the skip branch applies only if the renamed name also
                                    // exists.
                                    if (NamedProfiles_.ContainsKey(descriptor.Name))
                                    {
                                        if (!NamedProfiles_[descriptor.Name].Descriptor.ModifiedByUser)
                                        {
                                            DeleteNamedProfile(descriptor.Name);
                                        }
                                        else
                                        {
                                            ACE_LOG_Foundation.LogMessages.LogError("Profile importing - duplicate name " + descriptor.Name);
                                            createProfile = false;
                                        }
                                    }

                                    if (createProfile)
                                    {
                                        ProfileDocument profileDocument = new ProfileDocument(descriptor.Name);
                                        // Written directly to the record's file location; the new
                                        // record starts with an empty document that loads this
                                        // file when first applied.
                                        namedProfileXml.Save(profileDocument.FileLocation);

                                        NamedProfileRecord record = new NamedProfileRecord(descriptor);
                                        NamedProfiles_[descriptor.Name] = record;

                                        CreateProfileShortcut(descriptor);

                                        ret = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: Failed to resolve castes in " + profileFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e, "Importing profile " + profileFile);
            }
            finally
            {
                // The reimport entry, found by file name without extension, is removed only when
                // GetCasteXmlElements returned false; an exception thrown before that call leaves
                // success true and keeps the entry.
                if (!success)
                {
                    RemoveFromReimportList(profileFile);
                }
            }

            return ret;
        }

        /// <summary>
        /// ImportNode with deep true copies each resolved caste element, possibly owned by another
        /// document, into the new document under a single Profile root.
        /// </summary>
        private XmlDocument CreateDataOfNamedProfile(List<XmlElement> casteXmls)
        {
            XmlDocument namedProfileXml = new XmlDocument();
            XmlElement profileDataXml = namedProfileXml.CreateElement(PROFILE_TAG);
            namedProfileXml.AppendChild(profileDataXml);

            foreach (XmlElement casteXml in casteXmls)
            {
                profileDataXml.AppendChild(namedProfileXml.ImportNode(casteXml, true));
            }

            return namedProfileXml;
        }

        /// <summary>
        /// Selects every Caste element directly under a Profile element anywhere in the file and
        /// asks the runtime caste of the same name, matched without regard to case, to resolve it.
        /// Resolved elements are collected; unknown castes and null results are logged and left
        /// out. The flag stays false when no Caste element reaches ResolveProfileXml.
        /// </summary>
        private bool GetCasteXmlElements(XmlDocument predefinedProfileXml, out List<XmlElement> casteXmls)
        {
            bool success = false;
            casteXmls = new List<XmlElement>();

            XmlNodeList castes = predefinedProfileXml.SelectNodes(string.Format("//{0}/{1}", PROFILE_TAG, CASTE_TAG));
            if (castes.Count > 0)
            {
                foreach (XmlElement c in castes)
                {
                    string casteName = c.GetAttribute(NAME_ATTRIBUTE);

                    if (casteName != null)
                    {
                        ACE_CLI_Foundation.ICaste caste = GetRuntimeCaste(casteName);

                        if (caste != null)
                        {
                            XmlElement casteXml = caste.ResolveProfileXml(c, out success);

                            if (success)
                            {
                                break;
                            }

                            if (casteXml != null)
                            {
                                casteXmls.Add(casteXml);
                            }
                            else
                            {
                                ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: failed to resolve values for caste " + casteName);
                            }
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: no caste found " + casteName);
                        }
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: no caste name found");
                    }
                }
            }
            else
            {
                ACE_LOG_Foundation.LogMessages.LogError("Profile importing: no catse found");
            }

            return success;
        }

        /// <summary>
        /// Linear search of the runtime caste list by PersistentID, ignoring case under the
        /// invariant culture; returns the first match, or null when none matches or there is no
        /// runtime.
        /// </summary>
        private ACE_CLI_Foundation.ICaste GetRuntimeCaste(string casteName)
        {
            ACE_CLI_Foundation.ICaste c = null;

            if (Runtime_ != null)
            {
                for (int i = 0; i < Runtime_.CasteList.Count; i++)
                {
                    ACE_CLI_Foundation.XCasteBase cb = Runtime_.CasteList.Get(i);

                    if ((cb.RefCaste != null) && ((cb.RefCaste as ACE_CLI_Foundation.INamed).PersistentID.Equals(casteName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        c = cb.RefCaste as ACE_CLI_Foundation.ICaste;
                        break;
                    }
                }
            }
            else
            {
                ACE_LOG_Foundation.LogMessages.LogError("Profile Importing: No Runtime");
            }

            return c;
        }

        /// <summary>
        /// Deletes each value under the Reimport location by passing its stored value name, the
        /// profile name, to RemoveFromReimportList.
        /// </summary>
        private void ClearReimportList()
        {
            ACE_LOG_Foundation_Private.RegistrySetting[] profiles = ACE_LOG_Foundation_Private.Settings.ReadSettings(REIMPORT_PROFILES_REG_LOCATION);

            if (profiles != null)
            {
                foreach (ACE_LOG_Foundation_Private.RegistrySetting rs in profiles)
                {
                    RemoveFromReimportList(rs.Name);
                }
            }
        }

        /// <summary>
        /// Takes a file path or a bare name and deletes the value named by the file name without
        /// extension; for example Profiles\Gaming.xml deletes value Gaming.
        /// </summary>
        private void RemoveFromReimportList(string profileFile)
        {
            string profileName = Path.GetFileNameWithoutExtension(profileFile);
            ACE_LOG_Foundation_Private.Settings.DeleteSetting(REIMPORT_PROFILES_REG_LOCATION, profileName);
        }

        /// <summary>
        /// Needs exactly one NamedProfileDescriptor element anywhere below the root; zero or
        /// several are logged and give null. Returns a new descriptor parsed from that element.
        /// </summary>
        private ACE_APM_Foundation.NamedProfileDescriptor GetPredefinedProfileDescriptor(XmlDocument predefinedProfileXml)
        {
            ACE_APM_Foundation.NamedProfileDescriptor descriptor = null;

            XmlNodeList descriptors = predefinedProfileXml.DocumentElement.GetElementsByTagName(NAMED_PROFILE_DESCRIPTOR_TAG);

            if (descriptors.Count == 1)
            {
                XmlElement namedProfileXml = descriptors[0] as XmlElement;

                descriptor = Xml2NamedProfileDescriptor(namedProfileXml);

                if (descriptor != null && NamedProfiles_.ContainsKey(descriptor.Name) == true && NamedProfiles_[descriptor.Name].Descriptor.ModifiedByUser == true)
                {
                    DateTime currentTime = DateTime.Now;

                    // A clash with a user-modified profile appends the current local year, month,
                    // day, hour and minute, joined by underscores and without zero padding, so two
                    // imports within the same minute produce the same name.
                    descriptor.Name = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", descriptor.Name, currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, currentTime.Minute);
                }
            }
            else if (descriptors.Count == 0)
            {
                ACE_LOG_Foundation.LogMessages.LogError("Importing profile: no descriptor found");
            }
            else
            {
                ACE_LOG_Foundation.LogMessages.LogError("Importing profile: unexpected number of descriptors");
            }

            return descriptor;
        }

        /// <summary>
        /// Returns null when loading fails.
        /// </summary>
        private XmlDocument LoadPredefinedProfileXml(string profileFile)
        {
            XmlDocument predefinedProfileXml = null;

            try
            {
                predefinedProfileXml = new XmlDocument();
                // With no XmlResolver, external entities and DTDs referenced by the file are not
                // fetched.
                predefinedProfileXml.XmlResolver = null;
                predefinedProfileXml.Load(profileFile);
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e, "Loading predefined profile XML " + profileFile);
                predefinedProfileXml = null;
            }

            return predefinedProfileXml;
        }

        /// <summary>
        /// Only profiles flagged HasDesktopShortcut have a shortcut; the path Name.lnk in the
        /// shortcuts folder matches the one CreateProfileShortcut writes. Errors are logged only.
        /// </summary>
        private void DeleteProfileShortcut(ACE_APM_Foundation.NamedProfileDescriptor namedProfile)
        {
            if (namedProfile.HasDesktopShortcut)
            {
                try
                {
                    string profileShortcutPath = Path.Combine(ProfilesShortcutsLocation,
                                                                namedProfile.Name + ".lnk");

                    if (File.Exists(profileShortcutPath))
                    {
                        File.Delete(profileShortcutPath);
                    }
                }
                catch (Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.Exception(exception);
                }
            }
        }

        /// <summary>
        /// Creates Name.lnk in the shortcuts folder, pointing at CLI.exe in the core-static folder
        /// with arguments that ask it to load this profile, unless the HideProfileShortcut setting
        /// is true. The folder is created on demand; errors are logged and swallowed.
        /// </summary>
        private void CreateProfileShortcut(ACE_APM_Foundation.NamedProfileDescriptor namedProfile)
        {
            if (namedProfile.HasDesktopShortcut)
            {
                try
                {
                    bool disableShortcut = false;

                    // Systems up to WinXP SP3 read the setting from Runtime\ProfileManager, later
                    // ones from its Win8 subkey; the value counts only when Services.TRUE accepts
                    // it.
                    if (ACE_LOG_Foundation_Private.Utilities.OSVersion <= ACE_LOG_Foundation_Private.OSVersions.WinXP_SP3)
                    {
                        disableShortcut = ACE_LOG_Foundation.Services.TRUE(ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[] { RUNTIME_NAME, PROFILEMANAGER_NAME }, HIDEPROFILESHORTCUT_NAME));
                    }
                    else
                    {
                        disableShortcut = ACE_LOG_Foundation.Services.TRUE(ACE_LOG_Foundation_Private.Settings.ReadSetting(new string[] { RUNTIME_NAME, PROFILEMANAGER_NAME, WIN8_NAME }, HIDEPROFILESHORTCUT_NAME));
                    }

                    if (!disableShortcut)
                    {
                        if (Directory.Exists(ProfilesShortcutsLocation) == false)
                        {
                            Directory.CreateDirectory(ProfilesShortcutsLocation);
                        }

                        string profileShortcutPath = Path.Combine(ProfilesShortcutsLocation, namedProfile.Name + ".lnk");

                        ACE_LOG_Foundation_Private.PackageInfo cInfo = ACE_LOG_Foundation_Private.Settings.ReadPackage(Core_Static_Name);

                        if ((cInfo.Location != null) && (string.Empty != cInfo.Location))
                        {
                            Shortcut shortcut = new Shortcut();

                            string executable = cInfo.Location.Replace("\\", @"/");
                            shortcut.Path = Path.Combine(executable, "CLI.exe");

                            // Example: profile Gaming gives the arguments Start Load
                            // profilename="Gaming".
                            shortcut.Arguments = "Start Load profilename=\"" + namedProfile.Name + "\"";
                            shortcut.Save(profileShortcutPath);
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Profile cannot find the Core-Static path");
                        }
                    }
                }
                catch (Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.Exception(exception);
                }
            }
        }

        /// <summary>
        /// Merges the profile's exemptions with the built-in ones, collects visible windows of
        /// processes that are not exempt, and posts WM_CLOSE to each. Posting does not wait, so
        /// applications may still be running when this returns.
        /// </summary>
        private void ShutdownApplications(ACE_APM_Foundation.ApplicationsShutdown applicationsShutdown)
        {
            if ((applicationsShutdown != null) && (applicationsShutdown.ApplicationsShutdownExempts != null))
            {
                // The built-in explorer and ccc entries are added to the descriptor's own
                // dictionary, not to a copy.
                Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> exemptApplicationsList = GetExemptApplications(applicationsShutdown.ApplicationsShutdownExempts);
                List<IntPtr> windowsToClose = GetListOfWindowsToClose(exemptApplicationsList, applicationsShutdown.IgnoreApplicationInFocus);

                if (windowsToClose != null)
                {
                    foreach (IntPtr windowHandle in windowsToClose)
                    {
                        PostMessage(windowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
        }

        /// <summary>
        /// Matches the EnumWindows callback; returning true asks for the next window.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Hands its inputs to the callback through named thread data slots rather than lParam, and
        /// reads the result list back from the windowsToClose slot. This relies on EnumWindows
        /// calling the callback on the calling thread before it returns. A null result means no
        /// window was chosen.
        /// </summary>
        private List<IntPtr> GetListOfWindowsToClose(Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> exemptApplicationsList, bool ignoreApplicationInFocus)
        {
            EnumWindowsProc ewp = new EnumWindowsProc(EnumerateWindows);
            List<IntPtr> listOfWindows = null;

            // The slots are freed in finally, so the next call starts without a leftover
            // windowsToClose list.
            Thread.SetData(Thread.GetNamedDataSlot("exemptApplicationsList"), exemptApplicationsList);
            Thread.SetData(Thread.GetNamedDataSlot("ignoreApplicationInFocus"), ignoreApplicationInFocus);
            try
            {
                EnumWindows(ewp, 0);
                listOfWindows = Thread.GetData(Thread.GetNamedDataSlot("windowsToClose")) as List<IntPtr>;
            }
            finally
            {
                // Freeing a named slot drops its data for this thread too, including the list just
                // read.
                Thread.FreeNamedDataSlot("exemptApplicationsList");
                Thread.FreeNamedDataSlot("windowsToClose");
                Thread.FreeNamedDataSlot("ignoreApplicationInFocus");
            }

            return listOfWindows;
        }

        /// <summary>
        /// Called once per top-level window. For a visible window it gets the owning process name
        /// in lower case and keeps the window when that name matches the foreground process (with
        /// IgnoreApplicationInFocus on) or an exempt pattern; otherwise the handle is appended to
        /// the windowsToClose slot. Exceptions are logged per window and enumeration always
        /// continues.
        /// </summary>
        private bool EnumerateWindows(IntPtr hWnd, IntPtr lParam)
        {
            try
            {
                if (ProfileManager.IsWindowVisible(hWnd) == true)
                {
                    bool ignoreApplicationInFocus = (bool)Thread.GetData(Thread.GetNamedDataSlot("ignoreApplicationInFocus"));
                    string foreGroundProcessName = string.Empty;
                    Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> exemptApplicationsList = Thread.GetData(Thread.GetNamedDataSlot("exemptApplicationsList")) as Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt>;
                    int processId = -1;

                    // The foreground process is looked up again for each visible window, so a
                    // focus change during enumeration is taken into account.
                    if (ignoreApplicationInFocus)
                    {
                        IntPtr foreGroundWindow = GetForegroundWindow();

                        if (foreGroundWindow != IntPtr.Zero)
                        {                            
                            if (GetWindowThreadProcessId(foreGroundWindow, out processId) != 0)
                            {
                                using (Process foreGroundProcess = Process.GetProcessById(processId))
                                {
                                    foreGroundProcessName = foreGroundProcess.ProcessName.ToLower();
                                }
                            }
                            else
                            {
                                ACE_LOG_Foundation.LogMessages.LogError("Failed to get Foreground application");
                            }
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("Failed to get Foreground window");
                        }
                    }

                    processId = -1;

                    // See if window belongs to exempt application
                    if (GetWindowThreadProcessId(hWnd, out processId) != 0)
                    {
                        bool shouldBeClosed = true;
                        Process proc = Process.GetProcessById(processId);
                        string applicationName = proc.ProcessName.ToLower();

                        // With IgnoreApplicationInFocus off, foreGroundProcessName stays empty and
                        // this check never keeps a window.
                        if (foreGroundProcessName != string.Empty && applicationName.Equals(foreGroundProcessName))
                        {
                            shouldBeClosed = false;
                        }
                        else
                        {
                            // Keys are lower-cased FileName patterns; the first key that matches
                            // decides, so with several matching patterns only one Path is checked.
                            foreach (string s in exemptApplicationsList.Keys)
                            {
                                WildCardStringMatcher matcher = new WildCardStringMatcher();

                                if (matcher.Match(applicationName, s))
                                {
                                    shouldBeClosed = false;
                                    ACE_APM_Foundation.ApplicationShutdownExempt ex = exemptApplicationsList[s];

                                    // An entry without a Path exempts the process wherever it
                                    // runs, as for the built-in explorer and ccc entries.
                                    if (ex.Path == null)
                                    {
                                        break;
                                    }

                                    // Process.MainModule throws when this process may not inspect
                                    // the other; the outer catch then logs and the window is not
                                    // added to the list.
                                    string applicationPath = Path.GetDirectoryName(proc.MainModule.FileName).ToLower();

                                    WildCardStringMatcher pathMatcher = new WildCardStringMatcher();

                                    // With a Path, the window is closed unless the process folder
                                    // matches the pattern; for example Path c:\tools\* keeps the
                                    // process when it runs from c:\tools\bin.
                                    shouldBeClosed = !pathMatcher.Match(applicationPath, ex.Path);

                                    break;
                                }
                            }
                        }

                        proc.Dispose();

                        // The list is created on first use and stored back into the slot so later
                        // callbacks append to it.
                        if (shouldBeClosed)
                        {
                            Trace.WriteLine("Should close " + applicationName);
                            List<IntPtr> windowsToClose = Thread.GetData(Thread.GetNamedDataSlot("windowsToClose")) as List<IntPtr>;

                            if (windowsToClose == null)
                            {
                                windowsToClose = new List<IntPtr>();
                            }

                            windowsToClose.Add(hWnd);
                            Thread.SetData(Thread.GetNamedDataSlot("windowsToClose"), windowsToClose);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e);
            }

            return true;
        }


        /// <summary>
        /// Case-insensitive matcher for patterns with * (any run of characters) and ? (one
        /// character). Init splits the pattern at each * into literal segments, and Match checks
        /// them in order against the text. Parsed state lives in fields, and each caller creates a
        /// fresh instance per match.
        /// </summary>
        private class WildCardStringMatcher
        {
            /// <summary>
            /// Parses wildCardString and matches it against the whole of actualString.
            /// </summary>
            public bool Match(string actualString, string wildCardString)
            {
                patternString_ = wildCardString;
                patternLength_ = wildCardString.Length;

                Init();

                return Match(actualString, 0, actualString.Length);
            }

            /// <summary>
            /// Example: *app?x* sets both asterisk flags and gives one segment, app followed by NUL
            /// and x, with offset_ 5, the total literal length of all segments.
            /// </summary>
            private void Init()
            {
                if (patternString_.StartsWith("*"))
                {
                    hasLeadingAsterisk_ = true;
                }
                // A lone * counts as leading but not trailing; it gives no segments, and Match
                // accepts any text for it.
                if (patternString_.EndsWith("*") && patternLength_ > 1)
                {
                    hasTrailingAsterisk_ = true;
                }

                List<string> segments = new List<string>();
                int cp = 0;
                StringBuilder buffer = new StringBuilder();

                while (cp < patternLength_)
                {
                    char ch = patternString_[cp++];
                    switch (ch)
                    {
                        case '*':
                            if (buffer.Length > 0)
                            {
                                segments.Add(buffer.ToString());
                                offset_ += buffer.Length;
                                buffer.Length = 0;
                            }
                            break;
                        case '?':
                            // ? is stored as NUL inside the segment so MatchSegment can treat that
                            // position as matching any character while segment lengths equal the
                            // text they cover.
                            buffer.Append('\0');
                            break;
                        default:
                            buffer.Append(ch);
                            break;
                    }
                }

                if (buffer.Length > 0)
                {
                    segments.Add(buffer.ToString());
                    offset_ += buffer.Length;
                }

                segments_ = new string[segments.Count];
                segments.CopyTo(segments_);
            }

            /// <summary>
            /// Without a leading *, the first segment must match at the start of the text; later
            /// segments are found left to right with Locate from the current position; without a
            /// trailing *, the last segment is also checked against the end. Example: note* matches
            /// notepad because note matches at position 0 and the trailing * accepts the rest.
            /// </summary>
            private bool Match(string text, int startPoint, int endPoint)
            {
                int tl = text.Length;
                if (startPoint > endPoint)
                    return false;

                int segmentsCount = segments_.Length;
                if (segmentsCount == 0 && (hasLeadingAsterisk_ == true || hasTrailingAsterisk_ == true))
                    return true;

                // Empty text matches only an empty pattern here; a pattern made only of asterisks
                // was already accepted above.
                if (startPoint == endPoint)
                    return patternLength_ == 0;
                if (patternLength_ == 0)
                    return startPoint == endPoint;

                if (startPoint < 0)
                    startPoint = 0;
                if (endPoint > tl)
                    endPoint = tl;

                int tp = startPoint;
                // Quick reject when the text is shorter than all literal characters, e.g. ab*cd
                // with offset_ 4 against abc of length 3.
                if ((endPoint - offset_) < 0) return false;

                int sp = 0;
                string segment = segments_[sp];
                int sl = segment.Length;
                if (!hasLeadingAsterisk_)
                {
                    if (!MatchSegment(text, startPoint, segment, 0, sl))
                        return false;

                    ++sp;
                    tp += sl;
                }
                // A pattern without * is one segment that must cover the text exactly; explorer
                // matches explorer but not explorer2, since the position after the segment is 8
                // and the text ends at 9.
                if (segments_.Length == 1 && !hasLeadingAsterisk_ && !hasTrailingAsterisk_)
                    return tp == endPoint;

                while (sp < segmentsCount)
                {
                    segment = segments_[sp];
                    int ss = segment.IndexOf('\0');
                    int ps = Locate(text, tp, endPoint, segment);
                    if (ss < 0 && ps < 0)
                        return false;

                    tp = ps + segment.Length;
                    ++sp;
                }

                // Without a trailing * the last segment is compared once more with the final
                // characters. Example: *pad against padnotepad; Locate finds pad at 0, leaving
                // position 3, so the last three characters are compared and match.
                if (!hasTrailingAsterisk_ && tp != endPoint)
                {
                    int ssl = segment.Length;
                    return MatchSegment(text, endPoint - ssl, segment, 0, ssl);
                }

                return sp == segmentsCount;
            }

            /// <summary>
            /// Returns the first case-insensitive index of posString at or after start, or -1 when
            /// it is absent or would run past end; for example pad in notepad with end 7 gives 4,
            /// the largest allowed start being 7 - 3.
            /// </summary>
            private int Locate(string textString, int start, int end, string posString)
            {
                int rt = posString.Length;
                int maxOffset = end - rt;
                int ret = -1;
                int i = textString.ToLower().IndexOf(posString.ToLower(), start);

                if (posString == ".")
                    ret = 1;
                if (i == -1 || i > maxOffset)
                    ret = -1;
                else
                    ret = i;

                return ret;
            }

            /// <summary>
            /// Compares length characters one by one under the current culture ignoring case; a NUL
            /// pattern character matches any text character. Callers must keep the range inside the
            /// text, as reading past its end throws.
            /// </summary>
            private bool MatchSegment(string textString, int stringStartIndex, string patternString, int patternStartIndex, int length)
            {
                while (length-- > 0)
                {
                    char t = textString[stringStartIndex++];
                    char p = patternString[patternStartIndex++];
                    if (p != 0 && !p.ToString().Equals(t.ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Parsed pattern state: offset_ is the sum of all literal segment lengths, and the two
            /// flags record a * at either end of the pattern.
            /// </summary>
            private string patternString_;
            private int patternLength_;
            private bool hasLeadingAsterisk_ = false;
            private bool hasTrailingAsterisk_ = false;
            private string[] segments_;
            private int offset_ = 0;
        }

        /// <summary>
        /// Adds entries from GetAplExemptApplications under lower-cased names without overriding
        /// the profile's own, then the built-in explorer and ccc entries without paths. It writes
        /// into the dictionary passed in and returns that same dictionary.
        /// </summary>
        private Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> GetExemptApplications(Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> exemptApplicationsList)
        {
            Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> aplExempt = GetAplExemptApplications();

            if (aplExempt != null)
            {
                foreach (string name in aplExempt.Keys)
                {
                    string lower = name.ToLower();
                    if (!exemptApplicationsList.ContainsKey(lower))
                    {
                        exemptApplicationsList[lower] = aplExempt[name];
                    }
                }
            }

            if (!exemptApplicationsList.ContainsKey(EXPLORER))
            {
                ACE_APM_Foundation.ApplicationShutdownExempt ex = new ACE_APM_Foundation.ApplicationShutdownExempt();
                ex.FileName = EXPLORER;
                exemptApplicationsList[EXPLORER] = ex;
            }

            if (!exemptApplicationsList.ContainsKey(CCC))
            {
                ACE_APM_Foundation.ApplicationShutdownExempt ex = new ACE_APM_Foundation.ApplicationShutdownExempt();
                ex.FileName = CCC;
                exemptApplicationsList[CCC] = ex;
            }

            return exemptApplicationsList;
        }

        private Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> GetAplExemptApplications()
        {
            return null;
        }

        /// <summary>
        /// Starts a launcher thread when an application is queued and none is running; otherwise
        /// signals a running launcher to restart its wait. Called after each named apply and each
        /// ComponentUpdated, so a burst of updates postpones the launch: updates at 0 s and 2 s
        /// start the application at about 5 s. An application queued while a launcher runs stays
        /// queued until a later call.
        /// </summary>
        private void StartNamedProfileApplicationWithDelay()
        {
            lock (LauncherLock_)
            {
                if (ApplicationToLaunch_ != null && !LauncherRunning_)
                {
                    LauncherEvent_ = new AutoResetEvent(false);
                    Thread launcher = new Thread(new ParameterizedThreadStart(LauncherWorker));
                    launcher.Start(ApplicationToLaunch_);
                    ApplicationToLaunch_ = null;
                    LauncherRunning_ = true;
                }
                else if (LauncherRunning_)
                {
                    // AutoResetEvent wakes the waiting launcher once; its loop then begins a new
                    // full wait.
                    LauncherEvent_.Set();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread, which is a foreground thread by default and so keeps the process
        /// alive until it finishes. The launch and the reset of LauncherRunning_ happen under
        /// LauncherLock_, so a concurrent caller either signals before the launch or sees the
        /// launcher stopped.
        /// </summary>
        void LauncherWorker(object obj)
        {
            string applicationPath = obj as string;

            // WaitOne returns true when signalled, which repeats the wait; the loop ends only
            // after LAUNCHER_WAIT_MLS passes with no signal.
            while (LauncherEvent_.WaitOne(LAUNCHER_WAIT_MLS, false))
            {
            }


            lock (LauncherLock_)
            {
                StartNamedProfileApplication(applicationPath);
                LauncherRunning_ = false;
            }
        }

        /// <summary>
        /// Starts the file with its own folder as working directory without waiting for it; a
        /// missing file or a failure to start is only logged.
        /// </summary>
        private void StartNamedProfileApplication(string applicationName)
        {
            if (applicationName != null)
            {
                if (!File.Exists(applicationName))
                {
                    ACE_LOG_Foundation.LogMessages.LogError("Application does not exist");
                    return;
                }

                try
                {
                    Process p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = applicationName;
                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(applicationName);
                    p.Start();

                }
                catch (Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.Exception(exception, "Launching " + applicationName + " failed");
                }
            }
        }

        /// <summary>
        /// True when UseAllCCAASettings is set or any adapter composition lists the DisplaysOptions
        /// aspect; a partial new profile includes caste-level features only when this is true.
        /// </summary>
        private bool IsDisplayOptionsSelected(ACE_APM_Foundation.NamedProfileDescriptor descriptor)
        {
            bool ret = descriptor.UseAllCCAASettings;

            if (!ret)
            {
                foreach (ACE_APM_Foundation.NamedProfileAdapterComposition ac in descriptor.Composition)
                {
                    foreach (string aspect in ac.Aspects)
                    {
                        if (aspect == ACE_CLI_Caste_Shared.SGraphicsCaste.DisplaysOptions_Name)
                        {
                            ret = true;
                            break;
                        }
                    }

                    if (ret)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same search for the DisplaysManager aspect; when true, a new profile keeps every adapter
        /// and its adapter features, and display options are left out of the builder.
        /// </summary>
        private bool IsDisplayManagerSelected(ACE_APM_Foundation.NamedProfileDescriptor descriptor)
        {
            bool ret = descriptor.UseAllCCAASettings;

            if (!ret)
            {
                foreach (ACE_APM_Foundation.NamedProfileAdapterComposition ac in descriptor.Composition)
                {
                    foreach (string aspect in ac.Aspects)
                    {
                        if (aspect == ACE_CLI_Caste_Shared.SGraphicsCaste.DisplaysManager_Name)
                        {
                            ret = true;
                            break;
                        }
                    }

                    if (ret)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Refreshes one adapter in the given document when caste and adapter both carry the
        /// document's profile type and the adapter is active and present; otherwise it does
        /// nothing. It finds the caste element by PersistentID and its Groups child, then imports
        /// the adapter element matched by UDID or adds a new one when none exists.
        /// </summary>
        private void ApplyLogonProfileToAdapter(ProfileDocument profileDocument, ACE_CLI_Foundation.SCaste sCaste, ACE_CLI_Foundation.SAdapter sAdapter)
        {
            if (sCaste == null)
            {
                ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("sCaste");
            }

            if (sAdapter == null)
            {
                ACE_LOG_Foundation.LogMessages.ReportNullArgumentAndThrowException("sAdapter");
            }

            if (((sCaste.ProfileControlling & profileDocument.ProfileType) == profileDocument.ProfileType) &&
                ((sAdapter.ProfileControlling & profileDocument.ProfileType) == profileDocument.ProfileType) &&
                (sAdapter.Active) &&
                (sAdapter.Present))
            {

                // The caste element is found by PersistentID while the adapter element below is
                // matched by UDID, the same key AdapterSelector uses.
                XmlElement casteXml = profileDocument.Xmldocument.SelectSingleNode(string.Format("//{0}/{1}[@{2}='{3}']",
                                                                                                     PROFILE_TAG,
                                                                                                     CASTE_TAG,
                                                                                                     NAME_ATTRIBUTE,
                                                                                                     sCaste.PersistentID)) as XmlElement;

                if (casteXml == null)
                {
                    ACE_LOG_Foundation.LogMessages.LogError("No such caste in logon profile " + sCaste.PersistentID);
                    return;
                }

                XmlElement groupsXml = casteXml.SelectSingleNode(string.Format("./{0}", GROUPS_TAG)) as XmlElement;

                if (groupsXml == null)
                {
                    ACE_LOG_Foundation.LogMessages.LogError("No groups");
                    return;
                }

                XmlElement adapterXml = casteXml.SelectSingleNode(string.Format("./{0}[@{1}='{2}']",
                    ADAPTER_TAG,
                    NAME_ATTRIBUTE,
                    sAdapter.UDID)) as XmlElement;

                ACE_CLI_Foundation_Private.XML.CCAAXmlImporter xmlImporter = new ACE_CLI_Foundation_Private.XML.CCAAXmlImporter(profileDocument.ProfileType,
                                                                    false,
                                                                    true,
                                                                    true,
                                                                    ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.Ids);

                // logonProfile true also attaches the adapter-added and property handlers that
                // rebind the runtime objects to elements of this document; the handlers are
                // removed again after the import.
                AddImporterEvents(xmlImporter, true);

                // A present adapter with no element yet is added to the caste XML; an existing
                // element is imported into the runtime.
                if (adapterXml == null)
                {
                    xmlImporter.UpdateXmlWithNewAdapter(casteXml, groupsXml, sAdapter);
                }
                else
                {
                    xmlImporter.ImportAdapter(adapterXml, groupsXml, sAdapter);
                }

                RemoveImporterEvents(xmlImporter, true);
            }
        }
        #region apply/save/load
        /// <summary>
        /// Ensures NamedProfiles_ is non-null before anything locks on it; LoadNamedProfilesIndex
        /// creates the dictionary before reading, so even a failed load leaves an empty one.
        /// </summary>
        private void InitializeNamedProfilesIndex()
        {
            if (NamedIndexFileExists)
            {
                LoadNamedProfilesIndex();
            }
            else
            {
                NamedProfiles_ = new Dictionary<string, NamedProfileRecord>();
            }
        }

        /// <summary>
        /// Rewrites the whole index from GetNamedProfiles, which takes the NamedProfiles_ lock
        /// itself; that lock is reentrant for callers already holding it. Errors are logged only.
        /// </summary>
        private void SaveNamedProfileIndex()
        {
            FileStream indexFile = null;

            try
            {
                // FileMode.Create truncates an existing index before the new content is written.
                indexFile = new FileStream(NamedIndexFileLocation, FileMode.Create, FileAccess.Write);

                ACE_APM_Foundation.NamedProfileDescriptor[] namedProfiles = GetNamedProfiles();

                SerializeNamedProfile(indexFile, namedProfiles);
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e);
            }
            finally
            {
                if (indexFile != null)
                {
                    indexFile.Close();
                }
            }
        }

        /// <summary>
        /// Writes one NamedProfileDescriptor element per profile under an
        /// ArrayOfNamedProfileDescriptor root, in the layout Xml2NamedProfileDescriptor reads back.
        /// Boolean fields are written every time as True or False text, which bool.TryParse
        /// accepts.
        /// </summary>
        private void SerializeNamedProfile(FileStream fileStream, ACE_APM_Foundation.NamedProfileDescriptor[] namedProfiles)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement root = xmlDoc.CreateElement(ARRAY_OF_NAMED_PROFILE_DESCRIPTOR);
            xmlDoc.AppendChild(root);

            foreach (ACE_APM_Foundation.NamedProfileDescriptor profileDescriptor in namedProfiles)
            {
                XmlElement namedProfileElement = xmlDoc.CreateElement(NAMED_PROFILE_DESCRIPTOR_TAG);
                root.AppendChild(namedProfileElement);

                XmlElement element = xmlDoc.CreateElement(APPLICATION_LAUNCH_TAG);
                namedProfileElement.AppendChild(element);

                XmlText textNode = xmlDoc.CreateTextNode(profileDescriptor.ApplicationLaunch.ToString());
                element.AppendChild(textNode);

                // Name, Description and Application are written only when non-null, so they read
                // back as null when absent.
                if (profileDescriptor.Name != null)
                {
                    element = xmlDoc.CreateElement(NAME_TAG);
                    namedProfileElement.AppendChild(element);

                    textNode = xmlDoc.CreateTextNode(profileDescriptor.Name);
                    element.AppendChild(textNode);
                }

                if (profileDescriptor.Description != null)
                {
                    element = xmlDoc.CreateElement(DESCRIPTION_TAG);
                    namedProfileElement.AppendChild(element);

                    textNode = xmlDoc.CreateTextNode(profileDescriptor.Description);
                    element.AppendChild(textNode);
                }

                if (profileDescriptor.Application != null)
                {
                    element = xmlDoc.CreateElement(APPLICATION_TAG);
                    namedProfileElement.AppendChild(element);

                    textNode = xmlDoc.CreateTextNode(profileDescriptor.Application);
                    element.AppendChild(textNode);
                }

                element = xmlDoc.CreateElement(SHOW_WARNING_WHEN_APPLIED);
                namedProfileElement.AppendChild(element);

                textNode = xmlDoc.CreateTextNode(profileDescriptor.ShowWarningWhenApplied.ToString());
                element.AppendChild(textNode);

                element = xmlDoc.CreateElement(APPEARES_IN_JUMPLIST_TAG);
                namedProfileElement.AppendChild(element);

                textNode = xmlDoc.CreateTextNode(profileDescriptor.AppearesInJumplist.ToString());
                element.AppendChild(textNode);

                element = xmlDoc.CreateElement(MODIFIED_BY_USER);
                namedProfileElement.AppendChild(element);

                textNode = xmlDoc.CreateTextNode(profileDescriptor.ModifiedByUser.ToString());
                element.AppendChild(textNode);

                element = xmlDoc.CreateElement(HAS_DESKTOP_SHORTCUT_TAG);
                namedProfileElement.AppendChild(element);

                textNode = xmlDoc.CreateTextNode(profileDescriptor.HasDesktopShortcut.ToString());
                element.AppendChild(textNode);

                element = xmlDoc.CreateElement(APPEARES_IN_PROFILES_MENU_TAG);
                namedProfileElement.AppendChild(element);

                textNode = xmlDoc.CreateTextNode(profileDescriptor.AppearesInProfilesMenu.ToString());
                element.AppendChild(textNode);

                if (profileDescriptor.Composition != null)
                {
                    XmlElement compositionElement = CreateCompositionXml(xmlDoc, profileDescriptor.Composition);
                    namedProfileElement.AppendChild(compositionElement);
                }

                if (profileDescriptor.LocalizedDisplayNames != null)
                {
                    XmlElement localizedNamesElement = CreateLocalizedNames(xmlDoc, profileDescriptor.LocalizedDisplayNames);
                    namedProfileElement.AppendChild(localizedNamesElement);
                }

                if (profileDescriptor.LocalizedDisplayDescriptions != null)
                {
                    XmlElement localizedDescriptionsElement = CreateLocalizedDescriptions(xmlDoc, profileDescriptor.LocalizedDisplayDescriptions);
                    namedProfileElement.AppendChild(localizedDescriptionsElement);
                }

                // Shutdown settings are written only when an exempt list exists, so
                // IgnoreApplicationInFocus on its own is not written.
                if (profileDescriptor.ApplicationsShutdown != null && profileDescriptor.ApplicationsShutdown.ApplicationsShutdownExempts != null)
                {
                    XmlElement applicationsShutdownElement = CreateApplicationsShutdownXml(xmlDoc, profileDescriptor.ApplicationsShutdown);
                    namedProfileElement.AppendChild(applicationsShutdownElement);
                }
            }

            xmlDoc.Save(fileStream);
        }

        /// <summary>
        /// Layout: an ApplicationsShutdown element holding IgnoreApplicationInFocus and
        /// ApplicationShutdownExempts, whose Application children carry optional FileName and Path.
        /// Dictionary keys are not written; reading rebuilds them from FileName.
        /// </summary>
        private XmlElement CreateApplicationsShutdownXml(XmlDocument xmlDoc, ACE_APM_Foundation.ApplicationsShutdown applicationsShutdown)
        {
            XmlElement applicationsShutdownElement = xmlDoc.CreateElement(APPLICATIONS_SHUTDOWN_TAG);

            XmlElement ignoreApplicationInFocusElement = xmlDoc.CreateElement(IGNORE_APPLICATION_INFOCUS_TAG);
            ignoreApplicationInFocusElement.InnerText = applicationsShutdown.IgnoreApplicationInFocus.ToString();
            applicationsShutdownElement.AppendChild(ignoreApplicationInFocusElement);

            XmlElement applicationShutdownExemptsElement = xmlDoc.CreateElement(APPLICATION_SHUTDOWN_EXEMPTS_TAG);
            applicationsShutdownElement.AppendChild(applicationShutdownExemptsElement);

            foreach (KeyValuePair<string, ACE_APM_Foundation.ApplicationShutdownExempt> kv in applicationsShutdown.ApplicationsShutdownExempts)
            {
                XmlElement applicationElement = xmlDoc.CreateElement(APPLICATION_TAG);
                applicationShutdownExemptsElement.AppendChild(applicationElement);

                if (kv.Value.FileName != null)
                {
                    XmlElement fileNameElement = xmlDoc.CreateElement(FILE_NAME_TAG);
                    applicationElement.AppendChild(fileNameElement);
                    fileNameElement.InnerText = kv.Value.FileName;
                }

                if (kv.Value.Path != null)
                {
                    XmlElement pathNameElement = xmlDoc.CreateElement(PATH_TAG);
                    applicationElement.AppendChild(pathNameElement);
                    pathNameElement.InnerText = kv.Value.Path;
                }
            }

            return applicationsShutdownElement;
        }

        /// <summary>
        /// Each entry becomes a Name element with a culture attribute set to the key and the
        /// localized name as text; GetLocalizedDisplayNames reverses this.
        /// </summary>
        private XmlElement CreateLocalizedNames(XmlDocument xmlDoc, Dictionary<string, string> dictionary)
        {
            XmlElement localizedNamesElement = xmlDoc.CreateElement(LOCALIZED_DISPLAY_NAMES);

            foreach (KeyValuePair<string, string> kv in dictionary)
            {
                XmlElement nameElement = xmlDoc.CreateElement(NAME_TAG);
                nameElement.SetAttribute(CULTURE_ATTRIBUTE, kv.Key);

                XmlText textNode = xmlDoc.CreateTextNode(kv.Value);
                nameElement.AppendChild(textNode);

                localizedNamesElement.AppendChild(nameElement);
            }

            return localizedNamesElement;
        }

        /// <summary>
        /// Same shape as the localized names, using Description elements;
        /// GetLocalizedDisplayDescriptions reverses it.
        /// </summary>
        private XmlElement CreateLocalizedDescriptions(XmlDocument xmlDoc, Dictionary<string, string> dictionary)
        {
            XmlElement localizedDescriptionsElement = xmlDoc.CreateElement(LOCALIZED_DISPLAY_DESCRIPTIONS);

            foreach (KeyValuePair<string, string> kv in dictionary)
            {
                XmlElement descriptionsElement = xmlDoc.CreateElement(DESCRIPTION_TAG);
                descriptionsElement.SetAttribute(CULTURE_ATTRIBUTE, kv.Key);

                XmlText textNode = xmlDoc.CreateTextNode(kv.Value);
                descriptionsElement.AppendChild(textNode);

                localizedDescriptionsElement.AppendChild(descriptionsElement);
            }

            return localizedDescriptionsElement;
        }

        /// <summary>
        /// Each composition becomes a NamedProfileAdapterComposition element with optional
        /// CasteName, AdapterName and FriendlyName children and an Aspects list of string elements;
        /// null members are omitted.
        /// </summary>
        private XmlElement CreateCompositionXml(XmlDocument xmlDoc, ACE_APM_Foundation.NamedProfileAdapterComposition[] namedProfileAdapterComposition)
        {
            XmlElement compositionElement = xmlDoc.CreateElement(COMPOSITION_TAG);

            foreach (ACE_APM_Foundation.NamedProfileAdapterComposition c in namedProfileAdapterComposition)
            {
                XmlElement namedProfileAdapterCompositionElement = xmlDoc.CreateElement(NAMED_PROFILE_ADAPTER_COMPOSITION_TAG);
                compositionElement.AppendChild(namedProfileAdapterCompositionElement);

                if (c.CasteName != null)
                {
                    XmlElement casteNameElement = xmlDoc.CreateElement(CASTE_NAME_TAG);
                    namedProfileAdapterCompositionElement.AppendChild(casteNameElement);

                    XmlText textNode = xmlDoc.CreateTextNode(c.CasteName);
                    casteNameElement.AppendChild(textNode);
                }

                if (c.AdapterName != null)
                {
                    XmlElement adapterNameElement = xmlDoc.CreateElement(ADAPTER_NAME_TAG);
                    namedProfileAdapterCompositionElement.AppendChild(adapterNameElement);

                    XmlText textNode = xmlDoc.CreateTextNode(c.AdapterName);
                    adapterNameElement.AppendChild(textNode);
                }

                if (c.FriendlyName != null)
                {
                    XmlElement friendlyNameElement = xmlDoc.CreateElement(FRIENDLY_NAME_TAG);
                    namedProfileAdapterCompositionElement.AppendChild(friendlyNameElement);

                    XmlText textNode = xmlDoc.CreateTextNode(c.FriendlyName);
                    friendlyNameElement.AppendChild(textNode);
                }

                if (c.Aspects != null)
                {
                    XmlElement aspectsElement = xmlDoc.CreateElement(ASPECTS_TAG);
                    namedProfileAdapterCompositionElement.AppendChild(aspectsElement);

                    foreach (string s in c.Aspects)
                    {
                        XmlElement stringElement = xmlDoc.CreateElement(STRING_TAG);
                        aspectsElement.AppendChild(stringElement);

                        XmlText textNode = xmlDoc.CreateTextNode(s);
                        stringElement.AppendChild(textNode);
                    }
                }
            }

            return compositionElement;
        }


        /// <summary>
        /// Rebuilds NamedProfiles_ from the index file, keeping the first descriptor for each name.
        /// Creating each record also creates the Profiles folder and moves any legacy file, and
        /// missing shortcuts are recreated for profiles that want one. Any exception is logged and
        /// leaves the records added before it.
        /// </summary>
        private void LoadNamedProfilesIndex()
        {
            FileStream indexFile = null;
            NamedProfiles_ = new Dictionary<string, NamedProfileRecord>();

            try
            {
                indexFile = new FileStream(NamedIndexFileLocation, FileMode.Open, FileAccess.Read);

                ACE_APM_Foundation.NamedProfileDescriptor[] namedProfiles = DeserializeNamedProfiles(indexFile);

                foreach (ACE_APM_Foundation.NamedProfileDescriptor namedProfile in namedProfiles)
                {
                    // Duplicates are logged and dropped, so the earlier entry in the file wins.
                    if (NamedProfiles_.ContainsKey(namedProfile.Name) == false)
                    {
                        NamedProfiles_[namedProfile.Name] = new NamedProfileRecord(namedProfile);
                        // The path is checked only to decide whether a wanted shortcut must be
                        // recreated.
                        string profileShortcutPath = Path.Combine(ProfilesShortcutsLocation, namedProfile.Name + ".lnk");

                        if (namedProfile.HasDesktopShortcut && !File.Exists(profileShortcutPath))
                        {
                            CreateProfileShortcut(namedProfile);
                        }
                    }
                    else
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("Duplicate profile name");
                    }
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e);
            }
            finally
            {
                if (indexFile != null)
                {
                    indexFile.Close();
                }
            }
        }

        /// <summary>
        /// Reads direct child elements by name into a new descriptor; unknown elements are ignored,
        /// and a boolean that fails to parse keeps the descriptor's default. Used for index
        /// loading, predefined imports and the revert path.
        /// </summary>
        public ACE_APM_Foundation.NamedProfileDescriptor Xml2NamedProfileDescriptor(XmlElement namedProfileXml)
        {
            ACE_APM_Foundation.NamedProfileDescriptor namedProfile = new ACE_APM_Foundation.NamedProfileDescriptor();

            foreach (XmlNode e in namedProfileXml.ChildNodes)
            {
                XmlElement element = e as XmlElement;

                if (element != null)
                {
                    if (element.Name == APPLICATION_LAUNCH_TAG)
                    {
                        bool b = true;
                        // The initial true is overwritten by TryParse, which sets false on
                        // failure, so it never reaches the descriptor.
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.ApplicationLaunch = b;
                        }
                    }
                    else if (element.Name == APPEARES_IN_JUMPLIST_TAG)
                    {
                        bool b = true;
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.AppearesInJumplist = b;
                        }
                    }
                    else if (element.Name == HAS_DESKTOP_SHORTCUT_TAG)
                    {
                        bool b = true;
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.HasDesktopShortcut = b;
                        }
                    }
                    else if (element.Name == MODIFIED_BY_USER)
                    {
                        bool b = true;
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.ModifiedByUser = b;
                        }
                    }
                    else if (element.Name == APPEARES_IN_PROFILES_MENU_TAG)
                    {
                        bool b = true;
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.AppearesInProfilesMenu = b;
                        }
                    }
                    else if (element.Name == SHOW_WARNING_WHEN_APPLIED)
                    {
                        bool b = true;
                        if (bool.TryParse(element.InnerText, out b))
                        {
                            namedProfile.ShowWarningWhenApplied = b;
                        }
                    }
                    else if (element.Name == NAME_TAG)
                    {
                        namedProfile.Name = element.InnerText;
                    }
                    else if (element.Name == DESCRIPTION_TAG)
                    {
                        namedProfile.Description = element.InnerText;
                    }
                    else if (element.Name == APPLICATION_TAG)
                    {
                        namedProfile.Application = element.InnerText;
                    }
                    else if (element.Name == COMPOSITION_TAG)
                    {
                        List<ACE_APM_Foundation.NamedProfileAdapterComposition> compositions = new List<ACE_APM_Foundation.NamedProfileAdapterComposition>();

                        // Children are cast to XmlElement, so Composition, its entries and Aspects
                        // must contain elements only.
                        foreach (XmlElement compositionElement in element.ChildNodes)
                        {
                            if (compositionElement.Name == NAMED_PROFILE_ADAPTER_COMPOSITION_TAG)
                            {
                                ACE_APM_Foundation.NamedProfileAdapterComposition composition = new ACE_APM_Foundation.NamedProfileAdapterComposition();
                                compositions.Add(composition);

                                foreach (XmlElement compositionChild in compositionElement.ChildNodes)
                                {
                                    if (compositionChild.Name == CASTE_NAME_TAG)
                                    {
                                        composition.CasteName = compositionChild.InnerText;
                                    }
                                    else if (compositionChild.Name == ADAPTER_NAME_TAG)
                                    {
                                        composition.AdapterName = compositionChild.InnerText;
                                    }
                                    else if (compositionChild.Name == FRIENDLY_NAME_TAG)
                                    {
                                        composition.FriendlyName = compositionChild.InnerText;
                                    }
                                    else if (compositionChild.Name == ASPECTS_TAG)
                                    {
                                        List<string> aspects = new List<string>();

                                        foreach (XmlElement aspect in compositionChild.ChildNodes)
                                        {
                                            if ((aspect.Name == STRING_TAG) && (aspect.InnerText != null))
                                            {
                                                aspects.Add(aspect.InnerText);
                                            }
                                        }

                                        // Arrays are set only when non-empty, so an empty Aspects
                                        // or Composition list reads back as null.
                                        if (aspects.Count > 0)
                                        {
                                            composition.Aspects = aspects.ToArray();
                                        }

                                    }
                                }
                            }
                        }

                        if (compositions.Count > 0)
                        {
                            namedProfile.Composition = compositions.ToArray();
                        }
                    }
                    else if (element.Name == APPLICATIONS_SHUTDOWN_TAG)
                    {
                        namedProfile.ApplicationsShutdown = GetApplicationShutdownExempts(element);
                    }
                    else if (element.Name == LOCALIZED_DISPLAY_NAMES)
                    {
                        namedProfile.LocalizedDisplayNames = GetLocalizedDisplayNames(element);
                    }
                    else if (element.Name == LOCALIZED_DISPLAY_DESCRIPTIONS)
                    {
                        namedProfile.LocalizedDisplayDescriptions = GetLocalizedDisplayDescriptions(element);
                    }
                }
            }

            return namedProfile;
        }

        /// <summary>
        /// Returns null unless given a LocalizedDisplayDescriptions element; otherwise maps each
        /// Description child's culture attribute to its text, keeping the first of duplicate
        /// cultures and logging the rest.
        /// </summary>
        private Dictionary<string, string> GetLocalizedDisplayDescriptions(XmlElement xmlElement)
        {
            Dictionary<string, string> localizedDescriptions = null;

            if (xmlElement.Name == LOCALIZED_DISPLAY_DESCRIPTIONS)
            {
                localizedDescriptions = new Dictionary<string, string>();

                foreach (XmlNode e in xmlElement.ChildNodes)
                {
                    if (e.Name == DESCRIPTION_TAG)
                    {
                        XmlElement nameElement = e as XmlElement;
                        string culture = nameElement.GetAttribute(CULTURE_ATTRIBUTE);
                        string description = nameElement.InnerText;

                        if (culture != null)
                        {
                            if (description != null)
                            {
                                if (!localizedDescriptions.ContainsKey(culture))
                                {
                                    localizedDescriptions[culture] = description;
                                }
                                else
                                {
                                    ACE_LOG_Foundation.LogMessages.LogError("Duplicate culture name (description)");
                                }
                            }
                            else
                            {
                                ACE_LOG_Foundation.LogMessages.LogError("no culture name (description)");
                            }
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("No culture (description)");
                        }
                    }
                }
            }

            return localizedDescriptions;
        }

        /// <summary>
        /// Returns null unless given a LocalizedDisplayNames element; otherwise maps each Name
        /// child's culture attribute to its text, keeping the first of duplicate cultures and
        /// logging the rest.
        /// </summary>
        private Dictionary<string, string> GetLocalizedDisplayNames(XmlElement xmlElement)
        {
            Dictionary<string, string> localizedNames = null;

            if (xmlElement.Name == LOCALIZED_DISPLAY_NAMES)
            {
                localizedNames = new Dictionary<string, string>();

                foreach (XmlNode e in xmlElement.ChildNodes)
                {
                    if (e.Name == NAME_TAG)
                    {
                        XmlElement nameElement = e as XmlElement;
                        string culture = nameElement.GetAttribute(CULTURE_ATTRIBUTE);
                        string name = nameElement.InnerText;

                        if (culture != null)
                        {
                            if (name != null)
                            {
                                if (!localizedNames.ContainsKey(culture))
                                {
                                    localizedNames[culture] = name;
                                }
                                else
                                {
                                    ACE_LOG_Foundation.LogMessages.LogError("Duplicate culture name");
                                }
                            }
                            else
                            {
                                ACE_LOG_Foundation.LogMessages.LogError("no culture name");
                            }
                        }
                        else
                        {
                            ACE_LOG_Foundation.LogMessages.LogError("No culture");
                        }
                    }
                }
            }

            return localizedNames;
        }


        /// <summary>
        /// Parses the layout written by CreateApplicationsShutdownXml and returns null for any
        /// other element. The exempt dictionary is keyed by lower-cased FileName; the first entry
        /// for a name wins and entries without FileName are dropped.
        /// </summary>
        private ACE_APM_Foundation.ApplicationsShutdown GetApplicationShutdownExempts(XmlElement xmlElement)
        {
            ACE_APM_Foundation.ApplicationsShutdown applicationsShutdown = null;

            if (xmlElement.Name == APPLICATIONS_SHUTDOWN_TAG)
            {
                applicationsShutdown = new ACE_APM_Foundation.ApplicationsShutdown();

                foreach (XmlElement e in xmlElement.ChildNodes)
                {
                    if (e.Name == IGNORE_APPLICATION_INFOCUS_TAG)
                    {
                        bool ignoreApplicationInFocus = false;

                        if (bool.TryParse(e.InnerText, out ignoreApplicationInFocus))
                        {
                            applicationsShutdown.IgnoreApplicationInFocus = ignoreApplicationInFocus;
                        }
                    }
                    else if (e.Name == APPLICATION_SHUTDOWN_EXEMPTS_TAG)
                    {
                        Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt> applications = new Dictionary<string, ACE_APM_Foundation.ApplicationShutdownExempt>();

                        foreach (XmlNode exemptApplication in e.ChildNodes)
                        {
                            if (exemptApplication.Name == APPLICATION_TAG)
                            {
                                string fileName = null;
                                string path = null;

                                foreach (XmlNode property in exemptApplication.ChildNodes)
                                {
                                    if (property.Name == FILE_NAME_TAG)
                                    {
                                        // Lower-cased to match EnumerateWindows, which compares
                                        // lower-cased process names and folders; for example
                                        // FileName Game with no Path becomes key game with a null
                                        // Path, exempting that process from any folder.
                                        fileName = property.InnerText.ToLower();
                                    }
                                    else if (property.Name == PATH_TAG)
                                    {
                                        path = property.InnerText.ToLower();
                                    }
                                }

                                // A repeated FileName is ignored, so its Path cannot override the
                                // first entry.
                                if (fileName != null)
                                {
                                    if (!applications.ContainsKey(fileName))
                                    {
                                        ACE_APM_Foundation.ApplicationShutdownExempt ex = new ACE_APM_Foundation.ApplicationShutdownExempt();
                                        ex.FileName = fileName;
                                        ex.Path = path;
                                        applications[fileName] = ex;
                                    }
                                }
                            }
                        }

                        applicationsShutdown.ApplicationsShutdownExempts = applications;
                    }
                }
            }

            return applicationsShutdown;
        }


        /// <summary>
        /// Loads without an XmlResolver and returns one descriptor for every NamedProfileDescriptor
        /// element at any depth when the root is ArrayOfNamedProfileDescriptor; any other root
        /// gives an empty array. Load errors reach LoadNamedProfilesIndex, which logs them.
        /// </summary>
        private ACE_APM_Foundation.NamedProfileDescriptor[] DeserializeNamedProfiles(FileStream fileStream)
        {
            List<ACE_APM_Foundation.NamedProfileDescriptor> namedProfileArray = new List<ACE_APM_Foundation.NamedProfileDescriptor>();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileStream);

            // The root name is compared exactly, including case.
            if (xmlDoc.DocumentElement.Name == ARRAY_OF_NAMED_PROFILE_DESCRIPTOR)
            {
                foreach (XmlElement namedProfileXml in xmlDoc.DocumentElement.GetElementsByTagName(NAMED_PROFILE_DESCRIPTOR_TAG))
                {
                    ACE_APM_Foundation.NamedProfileDescriptor namedProfile = Xml2NamedProfileDescriptor(namedProfileXml);
                    namedProfileArray.Add(namedProfile);
                }
            }

            return namedProfileArray.ToArray();
        }

        /// <summary>
        /// Pairs a descriptor with its profile document. The document is held through a
        /// WeakReference so its loaded XML can be collected between applies; Document recreates an
        /// unloaded ProfileDocument for the same name when that happens.
        /// </summary>
        private sealed class NamedProfileRecord
        {
            private ACE_APM_Foundation.NamedProfileDescriptor Descriptor_;
            /// <summary>
            /// Target becomes null once the garbage collector reclaims the document.
            /// </summary>
            private WeakReference DocumentReference_;

            public ACE_APM_Foundation.NamedProfileDescriptor Descriptor
            {
                get
                {
                    return Descriptor_;
                }
            }

            public ProfileDocument Document
            {
                get
                {
                    // A recreated document is empty until Load, which ApplyNamedProfile calls when
                    // Loaded is false.
                    ProfileDocument document = DocumentReference_.Target as ProfileDocument;

                    if (document == null)
                    {
                        document = new ProfileDocument(Descriptor_.Name);
                        DocumentReference_.Target = document;
                    }

                    return document;
                }
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="descriptor">Named profile descriptor</param>
            public NamedProfileRecord(ACE_APM_Foundation.NamedProfileDescriptor descriptor)
            {
                Descriptor_ = descriptor;
                // The initial document is held only weakly and may be collected at once, but its
                // constructor still runs now and prepares the Profiles folder.
                DocumentReference_ = new WeakReference(new ProfileDocument(descriptor.Name));
            }
        }

        /// <summary>
        /// On each runtime component update the logon document is saved through its delayed saver
        /// and any queued application launch is started or postponed.
        /// </summary>
        private void ProfileManager_ComponentUpdated(ACE_CLI_Foundation.SComponent newSComponent)
        {
            UserLoginProfile_.Save();
            StartNamedProfileApplicationWithDelay();
        }

        /// <summary>
        /// Accepts only the logon document. An existing file is loaded and applied; when Load fails
        /// with XmlLoadException the document is rebuilt from the runtime instead. Any other
        /// exception reaches the constructor.
        /// </summary>
        private void InitializeLogonXml(ProfileDocument profileDocument)
        {
            if (profileDocument.ProfileType != ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile)
            {
                ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("Wrong profile document type");
            }

            if (profileDocument.FileExists)
            {
                try
                {
                    InitializeExistingLogonXml(profileDocument);
                }
                catch (XmlLoadException)
                {
                    CreateXmlDoc(profileDocument, true);
                }
            }
            else
            {
                CreateXmlDoc(profileDocument, true);
            }
        }

        /// <summary>
        /// Builder settings here match the rebuild path in ApplyProfileXml and differ from
        /// CreateNamedProfile only in that display options are always included.
        /// </summary>
        private void CreateXmlDoc(ProfileDocument profileDocument, bool bindCcaa2Xml)
        {
            ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder = new ACE_CLI_Foundation_Private.CCAAXmlBuilder(profileDocument.ProfileType,
                                                                        ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.Ids,
                                                                        false,
                                                                        true,
                                                                        true,
                                                                        true,
                                                                        false,
                                                                        true,
                                                                        true);

            CreateXmlDoc(profileDocument, bindCcaa2Xml, xmlBuilder);
        }

        /// <summary>
        /// Appends a Profile root and one Caste element per runtime caste with a reference, then
        /// saves. With bindCcaa2Xml the builder's adapter and property events tie runtime objects
        /// to the new elements and are removed in finally. The document must be empty, since
        /// XmlDocument throws on a second root element.
        /// </summary>
        private void CreateXmlDoc(ProfileDocument profileDocument, bool bindCcaa2Xml, ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder)
        {
            if (bindCcaa2Xml)
            {
                AddBuilderEvents(xmlBuilder);
            }

            try
            {
                XmlElement rootXml = profileDocument.Xmldocument.CreateElement(PROFILE_TAG);
                profileDocument.Xmldocument.AppendChild(rootXml);

                ACE_CLI_Foundation.XCastesBase castes = Runtime_.CasteList;

                for (int i = 0; i < castes.Count; i++)
                {
                    ACE_CLI_Foundation.XCasteBase caste = castes.Get(i);

                    if (caste == null)
                    {
                        ACE_LOG_Foundation.LogMessages.LogError("CreateXmlDoc: caste not found.");
                        continue;
                    }

                    if (caste.RefCaste != null)
                    {
                        XmlElement casteXml = xmlBuilder.BuildCasteXml(profileDocument.Xmldocument, caste.RefCaste.SCaste);

                        if (casteXml != null)
                        {
                            // Appends take a lock on the XmlDocument, the same object
                            // ApplyProfileXml locks when appending castes.
                            lock (profileDocument.Xmldocument)
                            {
                                rootXml.AppendChild(casteXml);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (bindCcaa2Xml)
                {
                    RemoveBuilderEvents(xmlBuilder);
                }
            }

            // Named documents go straight to disk; the logon document goes through its
            // XmlDocumentSaver.
            profileDocument.Save();
        }

        /// <summary>
        /// Load, push stored values into the runtime, then save, which also persists caste elements
        /// ApplyProfileXml added for castes missing from the file.
        /// </summary>
        private void InitializeExistingLogonXml(ProfileDocument profileDocument)
        {
            profileDocument.Load();
            ApplyProfileXml(profileDocument, null, null);
            profileDocument.Save();
        }

        /// <summary>
        /// Pushes stored values into the runtime caste by caste through a CCAAXmlImporter whose
        /// update events call Put on caste, adapter and aspect objects. Only castes whose
        /// controlling flags include the document's type are handled. For the logon document, a
        /// caste missing from the XML is built from the runtime and appended instead of imported.
        /// </summary>
        private void ApplyProfileXml(ProfileDocument profileDocument, string appliedCaste, string appliedAdapter)
        {
            string profileXPath = string.Format("//{0}", PROFILE_TAG);
            XmlElement profileXml = profileDocument.Xmldocument.SelectSingleNode(profileXPath) as XmlElement;
            bool logonProfile = (profileDocument.ProfileType == ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile);

            if (profileXml == null)
            {
                ACE_LOG_Foundation.LogMessages.LogError("No profile tag");
                return;
            }

            ACE_CLI_Foundation.IComponent component = (ACE_CLI_Foundation.IComponent)Runtime_;

            // Empty caste names from the runtime are skipped.
            foreach (string casteName in component.GetSCasteNames())
            {
                if ((casteName == null) || (casteName.Length == 0))
                {
                    continue;
                }

                // Example: appliedCaste X skips every other caste name; the comparison is
                // case-sensitive.
                if ((appliedCaste != null) && !casteName.Equals(appliedCaste, StringComparison.InvariantCulture))
                {
                    continue;
                }

                ACE_CLI_Foundation.SCaste sCaste = component.GetSCaste(casteName);

                if (sCaste == null)
                {
                    ACE_LOG_Foundation.LogMessages.LogError("No such profile " + casteName);
                    continue;
                }

                // Castes not controlled by this profile type are skipped without logging.
                if ((sCaste.ProfileControlling & profileDocument.ProfileType) != profileDocument.ProfileType)
                {
                    continue;
                }

                XmlElement casteXml = profileDocument.Xmldocument.SelectSingleNode(string.Format("//{0}/{1}[@{2}='{3}']",
                                                                                                     PROFILE_TAG,
                                                                                                     CASTE_TAG,
                                                                                                     NAME_ATTRIBUTE,
                                                                                                     casteName)) as XmlElement;

                if (casteXml != null)
                {
                    ACE_CLI_Foundation_Private.XML.CCAAXmlImporter xmlImporter = new ACE_CLI_Foundation_Private.XML.CCAAXmlImporter(profileDocument.ProfileType,
                                                                        false,
                                                                        true,
                                                                        logonProfile,
                                                                        ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.Ids,
                                                                        false,
                                                                        true);

                    AddImporterEvents(xmlImporter, logonProfile);

                    // The selector is assigned to OnAdapterBeingUpdated, replacing any earlier
                    // delegate, and lets only the adapter with this UDID through.
                    if (appliedAdapter != null)
                    {
                        AdapterSelector selector = new AdapterSelector(appliedAdapter);
                        xmlImporter.OnAdapterBeingUpdated = new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(selector.OnAdapterBeingApplied);
                    }

                    xmlImporter.ImportCaste(casteXml, sCaste);
                }
                else if (logonProfile)
                {
                    // Only the logon document gains new castes this way; a named profile missing a
                    // caste simply leaves that caste unchanged.
                    ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder = new ACE_CLI_Foundation_Private.CCAAXmlBuilder(profileDocument.ProfileType,
                                                                                ACE_CLI_Foundation_Private.CCAAXmlBuilder.IncludedValues.Ids,
                                                                                false,
                                                                                true,
                                                                                true,
                                                                                true,
                                                                                false,
                                                                                true,
                                                                                true);

                    AddBuilderEvents(xmlBuilder);
                    casteXml = xmlBuilder.BuildCasteXml(profileDocument.Xmldocument, sCaste);

                    if (casteXml != null)
                    {
                        lock (profileDocument.Xmldocument)
                        {
                            profileXml.AppendChild(casteXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the handlers that bind each built adapter's XML element and each writable
        /// property's fragment to the runtime objects.
        /// </summary>
        private void AddBuilderEvents(ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder)
        {
            xmlBuilder.OnAdapterAdded += new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterAdded);
            xmlBuilder.OnPropertyAdded += new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnPropertyAdded);
        }

        /// <summary>
        /// Detaches the same two handlers; new delegates to the same methods compare equal, so
        /// removal succeeds.
        /// </summary>
        private void RemoveBuilderEvents(ACE_CLI_Foundation_Private.CCAAXmlBuilder xmlBuilder)
        {
            xmlBuilder.OnAdapterAdded -= new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterAdded);
            xmlBuilder.OnPropertyAdded -= new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnPropertyAdded);
        }

        /// <summary>
        /// Update handlers that write values into the runtime are attached for every document; the
        /// add and property-updated handlers, which rebind runtime objects to XML, are attached
        /// only for the logon document, so a named import does not bind the runtime to that
        /// profile's XML.
        /// </summary>
        private void AddImporterEvents(ACE_CLI_Foundation_Private.XML.CCAAXmlImporter xmlImporter, bool logonProfile)
        {
            if (logonProfile)
            {
                xmlImporter.OnAdapterAdded += new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterAdded);
                xmlImporter.OnPropertyAdded += new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnPropertyAdded);
                xmlImporter.OnPropertyUpdated += new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnPropertyUpdated);
            }

            xmlImporter.OnAspectUpdated += new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnAspectUpdated);
            xmlImporter.OnCasteUpdated += new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnCasteUpdated);
            xmlImporter.OnAdapterUpdated += new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnAdapterUpdated);
        }

        /// <summary>
        /// Must be called with the same logonProfile value used when adding, so the same set of
        /// handlers is detached.
        /// </summary>
        private void RemoveImporterEvents(ACE_CLI_Foundation_Private.XML.CCAAXmlImporter xmlImporter, bool logonProfile)
        {
            if (logonProfile)
            {
                xmlImporter.OnAdapterAdded -= new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnAdapterAdded);
                xmlImporter.OnPropertyAdded -= new ACE_CLI_Foundation_Private.CCAAXmlBuilderEventDelegate(xmlBuilder_OnPropertyAdded);
                xmlImporter.OnPropertyUpdated -= new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnPropertyUpdated);
            }

            xmlImporter.OnAdapterUpdated -= new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnAdapterUpdated);
            xmlImporter.OnAspectUpdated -= new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnAspectUpdated);
            xmlImporter.OnCasteUpdated -= new ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEventDelegate(xmlImporter_OnCasteUpdated);
        }

        /// <summary>
        /// Writes the imported caste values into the runtime caste with PutType.Profile; an event
        /// whose object is not a caste is logged and ignored.
        /// </summary>
        private void xmlImporter_OnCasteUpdated(object sender, ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEvent e)
        {
            ACE_CLI_Foundation.SCaste sCaste = e.CcaaObject as ACE_CLI_Foundation.SCaste;

            if (sCaste == null)
            {
                ACE_LOG_Foundation.LogMessages.LogError("No caste");
                return;
            }

            ((ACE_CLI_Foundation.ICCAA)sCaste.ICaste).Put(sCaste, false, ACE_CLI_Foundation.PutType.Profile);
        }

        /// <summary>
        /// Unlike the caste and adapter handlers, asks the aspect whether it accepts this profile
        /// type before putting the values.
        /// </summary>
        private void xmlImporter_OnAspectUpdated(object sender, ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEvent e)
        {
            ACE_CLI_Foundation.SAspect sAspect = e.CcaaObject as ACE_CLI_Foundation.SAspect;

            if (sAspect == null)
            {
                ACE_LOG_Foundation.LogMessages.LogError("No aspect");
                return;
            }

            ACE_CLI_Foundation.ICCAA aspect = (ACE_CLI_Foundation.ICCAA)sAspect.IAspect;

            // An aspect that declines the profile type keeps its current runtime values.
            if (aspect.ShouldApplyProfile(e.ProfileType))
            {
                aspect.Put(sAspect, false, ACE_CLI_Foundation.PutType.Profile);
            }
        }

        /// <summary>
        /// Writes the imported adapter values into the runtime adapter with PutType.Profile; a
        /// non-adapter object is logged and ignored.
        /// </summary>
        private void xmlImporter_OnAdapterUpdated(object sender, ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEvent e)
        {
            ACE_CLI_Foundation.SAdapter sAdapter = e.CcaaObject as ACE_CLI_Foundation.SAdapter;

            if (sAdapter == null)
            {
                ACE_LOG_Foundation.LogMessages.LogError("No sadapter");
                return;
            }

            ((ACE_CLI_Foundation.ICCAA)sAdapter.IAdapter).Put(sAdapter, false, ACE_CLI_Foundation.PutType.Profile);
        }

        /// <summary>
        /// Passes the changed property's element to the owning object's SetXmlFragment keyed by
        /// feature and property PersistentID; events missing a writable property, the object or the
        /// feature are ignored.
        /// </summary>
        private void xmlImporter_OnPropertyUpdated(object sender, ACE_CLI_Foundation_Private.XML.CCAAXmlImporterEvent e)
        {
            ACE_CLI_Foundation.IWriteable property = e.Property as ACE_CLI_Foundation.IWriteable;
            ACE_CLI_Foundation.SCCAA sCcaa = e.CcaaObject;
            ACE_CLI_Foundation.Feature feature = e.Feature;

            if ((property != null) && (sCcaa != null) && (feature != null))
            {
                sCcaa.ICCAA.SetXmlFragment(feature.PersistentID, ((ACE_CLI_Foundation.INamed)property).PersistentID, e.CccaaXmlElement);
            }
        }

        /// <summary>
        /// Same binding as the property-updated handler; the IWriteable cast gives null for
        /// read-only properties, so only writable ones are bound.
        /// </summary>
        private void xmlBuilder_OnPropertyAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            ACE_CLI_Foundation.IWriteable property = e.Property as ACE_CLI_Foundation.IWriteable;
            ACE_CLI_Foundation.SCCAA sCcaa = e.CcaaObject;
            ACE_CLI_Foundation.Feature feature = e.Feature;

            if ((property != null) && (sCcaa != null) && (feature != null))
            {
                sCcaa.ICCAA.SetXmlFragment(feature.PersistentID, ((ACE_CLI_Foundation.INamed)property).PersistentID, e.CccaaXmlElement);
            }
        }

        /// <summary>
        /// Stores the adapter's element on the SAdapter so later updates can find it in the bound
        /// document.
        /// </summary>
        private void xmlBuilder_OnAdapterAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            ACE_CLI_Foundation.SAdapter sAdapter = e.CcaaObject as ACE_CLI_Foundation.SAdapter;

            if (sAdapter != null)
            {
                sAdapter.AdapterXmlElement = e.CccaaXmlElement;
            }
        }

        /// <summary>
        /// During CreateNamedProfile, keeps a caste only when some composition's CasteName equals
        /// its PersistentID, compared case-sensitively.
        /// </summary>
        private void xmlBuilder_OnCasteBeingAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            if (CreatedNamedProfile_ != null)
            {
                ACE_CLI_Foundation.SCaste sCaste = e.CcaaObject as ACE_CLI_Foundation.SCaste;

                if (sCaste != null)
                {
                    // Skip is set first and cleared on a match, so a caste absent from the
                    // composition is left out.
                    e.Skip = true;

                    foreach (ACE_APM_Foundation.NamedProfileAdapterComposition composition in CreatedNamedProfile_.Descriptor.Composition)
                    {
                        if (composition.CasteName == sCaste.PersistentID)
                        {
                            e.Skip = false;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps an adapter when a composition exists for its UDID or when DisplaysManager is
        /// selected, and records it as the current adapter for the aspect filter; other adapters
        /// are skipped.
        /// </summary>
        private void xmlBuilder_OnAdapterBeingAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            if (CreatedNamedProfile_ != null)
            {
                ACE_CLI_Foundation.SAdapter sAdapter = e.CcaaObject as ACE_CLI_Foundation.SAdapter;

                if (sAdapter != null)
                {
                    ACE_APM_Foundation.NamedProfileAdapterComposition composition = CreatedNamedProfile_.Descriptor.GetAdapterComposition(string.Format("{0}", sAdapter.UDID));

                    if (!IsDisplayManagerSelected(CreatedNamedProfile_.Descriptor) && (composition == null))
                    {
                        e.Skip = true;
                    }
                    else
                    {
                        CreateNamedProfileLastAdapter_ = sAdapter;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps an aspect only when the current adapter's composition lists its PersistentID;
        /// aspects met before any adapter was kept are not filtered.
        /// </summary>
        private void xmlBuilder_OnAspectBeingAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            if (CreatedNamedProfile_ != null)
            {
                ACE_CLI_Foundation.SAspect sAspect = e.CcaaObject as ACE_CLI_Foundation.SAspect;

                if ((sAspect != null) && (CreateNamedProfileLastAdapter_ != null))
                {
                    ACE_APM_Foundation.NamedProfileAdapterComposition composition = CreatedNamedProfile_.Descriptor.GetAdapterComposition(string.Format("{0}", CreateNamedProfileLastAdapter_.UDID));

                    if ((composition == null) || !composition.ContainsAspect(sAspect.PersistentID))
                    {
                        e.Skip = true;
                    }
                }
            }
        }

        /// <summary>
        /// In a partial profile, adapter-level features are kept only when DisplaysManager is
        /// selected.
        /// </summary>
        private void xmlBuilder_OnAdapterFeaturesBeingAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            if ((CreatedNamedProfile_ != null) &&
                (e.CcaaObject is ACE_CLI_Foundation.SAdapter) &&
                !CreatedNamedProfile_.Descriptor.UseAllCCAASettings &&
                !IsDisplayManagerSelected(CreatedNamedProfile_.Descriptor))
            {
                e.Skip = true;
            }
        }

        /// <summary>
        /// In a partial profile, caste-level features are kept only when DisplaysOptions is
        /// selected.
        /// </summary>
        private void xmlBuilder_OnCasteFeaturesBeingAdded(object sender, ACE_CLI_Foundation_Private.CCAAXmlBuilderEvent e)
        {
            if ((CreatedNamedProfile_ != null) &&
                (e.CcaaObject is ACE_CLI_Foundation.SCaste) &&
                !CreatedNamedProfile_.Descriptor.UseAllCCAASettings &&
                !IsDisplayOptionsSelected(CreatedNamedProfile_.Descriptor))
            {
                e.Skip = true;
            }
        }

        /// <summary>
        /// Thrown by ProfileDocument.Load on any failure; InitializeLogonXml catches it to rebuild
        /// the logon document, while ApplyNamedProfile reports it through its general catch.
        /// </summary>
        private sealed class XmlLoadException : Exception
        {
        }

        /// <summary>
        /// Wraps one profile XML file: the logon document WSProfiles.xml in app data, or a named
        /// one at Profiles\name.xml. The XmlDocument is created lazily and stays empty until Load
        /// or CreateXmlDoc fills it; Save writes named documents directly and hands the logon one
        /// to an XmlDocumentSaver.
        /// </summary>
        private sealed class ProfileDocument
        {
            private string FileLocation_;
            private XmlDocument XmlDocument_;
            private XmlDocumentSaver DocumentSaver_;
            private ACE_CLI_Foundation.ProfileControllingOptions ProfileType_;

            /// <summary>
            /// True only when a document exists and has child nodes; a lazily created empty
            /// document counts as not loaded.
            /// </summary>
            public bool Loaded
            {
                get
                {
                    if (XmlDocument_ == null)
                    {
                        return false;
                    }

                    return XmlDocument_.HasChildNodes;
                }
            }

            public XmlDocument Xmldocument
            {
                get
                {
                    if (XmlDocument_ == null)
                    {
                        XmlDocument_ = new XmlDocument();
                    }

                    return XmlDocument_;
                }
            }
            /// <summary>
            /// Checks the disk on each call, so a loaded document can report false once its file is
            /// deleted.
            /// </summary>
            public bool FileExists
            {
                get
                {
                    return File.Exists(FileLocation);
                }
            }
            public string FileLocation
            {
                get
                {
                    return FileLocation_;
                }
            }
            public ACE_CLI_Foundation.ProfileControllingOptions ProfileType
            {
                get
                {
                    return ProfileType_;
                }
            }

            /// <summary>
            /// Only LogonProfile is accepted; any other type goes to the error reporter. The saver
            /// gets the same XmlDocument twice, the file location and SAVER_WAIT_MLS.
            /// </summary>
            public ProfileDocument(ACE_CLI_Foundation.ProfileControllingOptions profileType)
            {
                if (profileType == ACE_CLI_Foundation.ProfileControllingOptions.LogonProfile)
                {
                    FileLocation_ = Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, LOGON_PROFILE_FILE_NAME);
                }
                else
                {
                    ACE_LOG_Foundation.LogMessages.ReportErrorAndThrowException("Wrong profile type");
                }

                ProfileType_ = profileType;
                // Creating the saver reads Xmldocument, so the document object exists from
                // construction on.
                DocumentSaver_ = new XmlDocumentSaver(Xmldocument, Xmldocument, FileLocation_, SAVER_WAIT_MLS);
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="profileName">Profile name</param>
            public ProfileDocument(string profileName)
            {
                // Named documents live in a Profiles folder under app data, created on demand.
                string folder = Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, "Profiles");
                ProfileType_ = ACE_CLI_Foundation.ProfileControllingOptions.NamedProfile;
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    FileLocation_ = Path.Combine(folder, profileName + ".xml");

                    // A legacy file directly in app data is moved into Profiles. File.Move throws
                    // when the target already exists; the catch logs it, and FileLocation_ is
                    // already set, so the document still points at the Profiles copy.
                    if (File.Exists(Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, profileName + ".xml")))
                    {
                        File.Move(Path.Combine(ACE_LOG_Foundation.Services.LocalAppDataPath, profileName + ".xml"), FileLocation_);
                    }
                }
                catch(Exception exception)
                {
                    ACE_LOG_Foundation.LogMessages.Exception(exception);
                }
            }

            /// <summary>
            /// Save profile data for logon or named profile.
            /// </summary>
            public void Save()
            {
                // Does nothing when no XmlDocument was ever created.
                if (XmlDocument_ != null)
                {
                    if (ProfileType == ACE_CLI_Foundation.ProfileControllingOptions.NamedProfile)
                    {
                        XmlDocument_.Save(FileLocation_);
                    }
                    else
                    {
                        DocumentSaver_.StoreXmlDoc();
                    }
                }
            }

            /// <summary>
            /// Load of profile data.
            /// </summary>
            public void Load()
            {
                try
                {
                    // The resolver is cleared so external entities are not fetched; any load
                    // failure is logged and rethrown as XmlLoadException without the original
                    // exception.
                    Xmldocument.XmlResolver = null;
                    Xmldocument.Load(FileLocation_);
                }
                catch (Exception e)
                {
                    ACE_LOG_Foundation.LogMessages.Exception(e, "Failed to load Logon profile " + FileLocation_);
                    throw new XmlLoadException();
                }
            }
        }

        #endregion apply / save / load
    }
}
