/*
 * Plain data holders for a named profile, with no validation, events or persistence of their own.
 * NamedProfileDescriptor carries texts and flags plus references to an array of
 * NamedProfileAdapterComposition entries, two string dictionaries and an ApplicationsShutdown
 * object, which in turn maps strings to ApplicationShutdownExempt entries. Every setter stores the
 * value it is given, references included, so a caller that keeps an array or dictionary it has set
 * still shares it with the descriptor. The only logic is a null-or-empty test on the composition
 * and two linear lookups, one of an adapter by name and one of an aspect by name, both with exact,
 * case-sensitive string comparison.
 */
using System;
using System.Collections.Generic;

namespace PRIRETIA.ACE.APM.Foundation
{
    /// <summary>
    /// A named profile's description: its name, texts, shortcut and menu options, the adapters and aspects it holds, and what applying it launches or closes.
    /// </summary>
    public class NamedProfileDescriptor
    {
        #region Fields
            /// <summary>
            /// ToString returns this field unchanged, so a descriptor without a name yields null
            /// there.
            /// </summary>
            private string Name_ = null;
            private string Description_ = null;
            private string Application_ = null;
            private bool ApplicationLaunch_ = false;
            private bool AppearesInJumplist_ = false;
            private bool HasDesktopShortcut_ = false;
            private bool ModifiedByUser_ = false;
            private bool AppearesInProfilesMenu_ = false;
            private bool ShowWarningWhenApplied_ = false;
            /// <summary>
            /// Null and an empty array mean the same to UseAllCCAASettings and
            /// GetAdapterComposition: the profile has no per-adapter entries.
            /// </summary>
            private NamedProfileAdapterComposition[] Composition_ = null;
            /// <summary>
            /// Null until set, like the descriptions dictionary below; no member of this class
            /// reads or fills either one, so a caller must allow for null.
            /// </summary>
            private Dictionary<string, string> LocalizedDisplayNames_ = null;
            private Dictionary<string, string> LocalizedDisplayDescriptions_ = null;
            /// <summary>
            /// Null until set; the copy constructor shares this object with the source rather than
            /// duplicating it.
            /// </summary>
            private ApplicationsShutdown ApplicationsShutdown_ = null;
        #endregion Fields

        #region Properties
            public string Name
            {
                get
                {
                    return Name_;
                }

                set
                {
                    Name_ = value;
                }
            }

            public string Description
            {
                get
                {
                    return Description_;
                }

                set
                {
                    Description_ = value;
                }
            }

            public string Application
            {
                get
                {
                    return Application_;
                }

                set
                {
                    Application_ = value;
                }
            }

            public bool ApplicationLaunch
            {
                get
                {
                    return ApplicationLaunch_;
                }

                set
                {
                    ApplicationLaunch_ = value;
                }
            }

            public bool AppearesInJumplist
            {
                get
                {
                    return AppearesInJumplist_;
                }

                set
                {
                    AppearesInJumplist_ = value;
                }
            }

            public bool HasDesktopShortcut
            {
                get
                {
                    return HasDesktopShortcut_;
                }

                set
                {
                    HasDesktopShortcut_ = value;
                }
            }

            public bool ModifiedByUser
            {
                get
                {
                    return ModifiedByUser_;
                }

                set
                {
                    ModifiedByUser_ = value;
                }
            }

            public bool AppearesInProfilesMenu
            {
                get
                {
                    return AppearesInProfilesMenu_;
                }

                set
                {
                    AppearesInProfilesMenu_ = value;
                }
            }

            public bool ShowWarningWhenApplied
            {
                get
                {
                    return ShowWarningWhenApplied_;
                }

                set
                {
                    ShowWarningWhenApplied_ = value;
                }
            }

            /// <summary>
            /// The setter keeps the caller's array itself, with no copy and no null check, so later
            /// edits to its elements through either reference are seen by both.
            /// </summary>
            public NamedProfileAdapterComposition[] Composition
            {
                get
                {
                    return Composition_;
                }

                set
                {
                    Composition_ = value;
                }
            }

            public Dictionary<string, string> LocalizedDisplayNames
            {
                get
                {
                    return LocalizedDisplayNames_;
                }

                set
                {
                    LocalizedDisplayNames_ = value;
                }
            }

            public Dictionary<string, string> LocalizedDisplayDescriptions
            {
                get
                {
                    return LocalizedDisplayDescriptions_;
                }

                set
                {
                    LocalizedDisplayDescriptions_ = value;
                }
            }

            public ApplicationsShutdown ApplicationsShutdown
            {
                get
                {
                    return ApplicationsShutdown_;
                }

                set
                {
                    ApplicationsShutdown_ = value;
                }
            }

            /// <summary>
            /// True when the profile holds every setting, that is when it has no composition.
            /// </summary>
            public bool UseAllCCAASettings
            {
                get
                {
                    // The null test comes first so that Length is never read on null. For example,
                    // null gives true, an empty array gives true, and an array with one entry for
                    // any adapter gives false.
                    return (Composition_ == null) || (Composition_.Length == 0);
                }
            }
        #endregion Properties

        /// <summary>
        /// Leaves every reference null and every flag false; because Composition is null,
        /// UseAllCCAASettings is true until a composition is set.
        /// </summary>
        public NamedProfileDescriptor()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="other">Descriptor to copy</param>
        public NamedProfileDescriptor(NamedProfileDescriptor other)
        {
            // A null argument throws NullReferenceException here, before any field is set.
            Name_ = other.Name_;
            Description_ = other.Description_;
            Application_ = other.Application_;
            ApplicationLaunch_ = other.ApplicationLaunch_;
            AppearesInJumplist_ = other.AppearesInJumplist_;
            HasDesktopShortcut_ = other.HasDesktopShortcut_;
            ModifiedByUser_ = other.ModifiedByUser_;
            AppearesInProfilesMenu_ = other.AppearesInProfilesMenu_;
            ShowWarningWhenApplied_ = other.ShowWarningWhenApplied_;
            // Reference fields are assigned, not cloned: the copy and the source share the same
            // composition array, both dictionaries and the shutdown object. Mutating one of these
            // through either descriptor changes both, while assigning a new value to a property of
            // one leaves the other untouched.
            Composition_ = other.Composition_;
            LocalizedDisplayNames_ = other.LocalizedDisplayNames_;
            LocalizedDisplayDescriptions_ = other.LocalizedDisplayDescriptions_;
            ApplicationsShutdown_ = other.ApplicationsShutdown_;
        }

        /// <summary>
        /// The composition whose adapter name equals adapterName, or null.
        /// </summary>
        public NamedProfileAdapterComposition GetAdapterComposition(string adapterName)
        {
            // With no composition the loop is skipped and the method returns null, the same result
            // as when no entry matches.
            if (Composition_ != null)
            {
                foreach (NamedProfileAdapterComposition composition in Composition_)
                {
                    // String == is an ordinal, case-sensitive comparison, and the first match in
                    // array order wins. With entries named "A", "B", "A", asking for "A" returns
                    // the first entry and asking for "a" returns null. A null element in the array
                    // throws NullReferenceException here.
                    if (composition.AdapterName == adapterName)
                    {
                        return composition;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gives only the name, not the description or any flag.
        /// </summary>
        public override string ToString()
        {
            return Name_;
        }
    }

    /// <summary>
    /// One adapter of a caste in a named profile, with the aspects of it that the profile holds.
    /// </summary>
    public class NamedProfileAdapterComposition
    {
        #region Fields
            private string CasteName_ = null;
            private string AdapterName_ = null;
            private string FriendlyName_ = null;
            /// <summary>
            /// Starts as an empty array rather than null, so ContainsAspect works on a new
            /// instance. The setter accepts null, after which ContainsAspect throws
            /// ArgumentNullException from Array.IndexOf.
            /// </summary>
            private string[] Aspects_ = new string[0];
        #endregion Fields

        #region Properties
            public string CasteName
            {
                get
                {
                    return CasteName_;
                }

                set
                {
                    CasteName_ = value;
                }
            }

            public string AdapterName
            {
                get
                {
                    return AdapterName_;
                }

                set
                {
                    AdapterName_ = value;
                }
            }

            public string FriendlyName
            {
                get
                {
                    return FriendlyName_;
                }

                set
                {
                    FriendlyName_ = value;
                }
            }

            public string[] Aspects
            {
                get
                {
                    return Aspects_;
                }

                set
                {
                    Aspects_ = value;
                }
            }
        #endregion Properties

        public bool ContainsAspect(string aspectName)
        {
            // Array.IndexOf uses default string equality, which is ordinal and case-sensitive, and
            // returns -1 when the value is absent. With Aspects {"x", "y"}, "y" gives index 1 and
            // true, while "Y" gives -1 and false.
            return Array.IndexOf(Aspects_, aspectName) >= 0;
        }
    }

    /// <summary>
    /// The applications that applying a profile closes: all but the exempt ones, and the one in focus when IgnoreApplicationInFocus is set.
    /// </summary>
    public class ApplicationsShutdown
    {
        #region Fields
            private bool IgnoreApplicationInFocus_ = false;
            /// <summary>
            /// Null until set; nothing in this class creates the dictionary, so a caller must
            /// assign one before adding exempts. IgnoreApplicationInFocus above likewise starts as
            /// false.
            /// </summary>
            private Dictionary<string, ApplicationShutdownExempt> ApplicationsShutdownExempts_ = null;
        #endregion Fields

        #region Properties
            public bool IgnoreApplicationInFocus
            {
                get
                {
                    return IgnoreApplicationInFocus_;
                }

                set
                {
                    IgnoreApplicationInFocus_ = value;
                }
            }

            public Dictionary<string, ApplicationShutdownExempt> ApplicationsShutdownExempts
            {
                get
                {
                    return ApplicationsShutdownExempts_;
                }

                set
                {
                    ApplicationsShutdownExempts_ = value;
                }
            }
        #endregion Properties
    }

    /// <summary>
    /// An application that is not closed: its process name, and optionally its folder, both of which may hold wildcards.
    /// </summary>
    public class ApplicationShutdownExempt
    {
        #region Fields
            private string FileName_ = null;
            /// <summary>
            /// Null until set; the class summary makes the folder optional, so a null value here is
            /// an expected case, not a missing one.
            /// </summary>
            private string Path_ = null;
        #endregion Fields

        #region Properties
            public string FileName
            {
                get
                {
                    return FileName_;
                }

                set
                {
                    FileName_ = value;
                }
            }

            public string Path
            {
                get
                {
                    return Path_;
                }

                set
                {
                    Path_ = value;
                }
            }
        #endregion Properties
    }
}
