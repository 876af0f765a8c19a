// Stand-in for the host runtime (the CLI foundation's settings model). It is no real runtime: it holds
// castes, adapters, aspects, features and properties in memory, loaded from a description file (see
// Runtime.xml), and hands out snapshots of them (SCaste, SAdapter, SAspect) that the profile manager
// turns into profiles and puts back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PRIRETIA.ACE.CLI.Foundation
{
    [Flags]
    public enum ProfileControllingOptions { LogonProfile = 1, NamedProfile = 2 }

    public enum ApplyType { Now }

    public enum PutType { Profile }

    public delegate void NotifyComponent(SComponent newSComponent);

    public class SComponent
    {
    }

    public interface INamed
    {
        string PersistentID { get; }
    }

    public interface IWriteable
    {
    }

    public interface IAdapter
    {
    }

    public interface IAspect
    {
    }

    public interface ICCAA
    {
        void Put(SCCAA sCcaa, bool notify, PutType putType);
        bool ShouldApplyProfile(ProfileControllingOptions profileType);
        void SetXmlFragment(string featureId, string propertyId, XmlElement element);
    }

    public interface ICaste
    {
        int GetNumberOfAdapters();
        SAdapter GetSAdapter(int index);
        XmlElement ResolveProfileXml(XmlElement casteXml, out bool retryLater);
    }

    public interface IComponent
    {
        string[] GetSCasteNames();
        SCaste GetSCaste(string name);
        void Apply(Dictionary<string, object> parameters);
        event NotifyComponent ComponentUpdated;
    }

    /// <summary>
    /// A setting. A live property bound to an XML element by SetXmlFragment writes each change of its value
    /// into the element's value attribute.
    /// </summary>
    public class Property : INamed, IWriteable
    {
        private string Value_;

        public string PersistentID { get; set; }
        public string Default { get; set; }
        internal XmlElement Fragment { get; set; }

        public string Value
        {
            get { return Value_; }
            set
            {
                if (value == Value_)
                {
                    return;
                }

                Value_ = value;
                if (Fragment != null)
                {
                    lock (Fragment.OwnerDocument)
                    {
                        Fragment.SetAttribute("value", value);
                    }
                }
            }
        }
    }

    public class Feature
    {
        public string PersistentID { get; set; }
        public List<Property> Properties { get; } = new List<Property>();

        internal Feature Copy()
        {
            Feature copy = new Feature { PersistentID = PersistentID };
            copy.Properties.AddRange(Properties.Select(p => new Property { PersistentID = p.PersistentID, Default = p.Default, Value = p.Value }));
            return copy;
        }
    }

    /// <summary>
    /// A snapshot of a caste, adapter or aspect: copies of its values at the time it was asked for.
    /// </summary>
    public class SCCAA
    {
        public ICCAA ICCAA { get; internal set; }
        public string PersistentID { get; internal set; }
        public ProfileControllingOptions ProfileControlling { get; internal set; }
        public List<Feature> Features { get; } = new List<Feature>();
    }

    public class SCaste : SCCAA
    {
        public ICaste ICaste { get { return (ICaste)ICCAA; } }
        public List<SAdapter> Adapters { get; } = new List<SAdapter>();
    }

    public class SAdapter : SCCAA
    {
        public string UDID { get; internal set; }
        public bool Active { get; internal set; }
        public bool Present { get; internal set; }
        public XmlElement AdapterXmlElement { get; set; }
        public IAdapter IAdapter { get { return (IAdapter)ICCAA; } }
        public List<SAspect> Aspects { get; } = new List<SAspect>();
    }

    public class SAspect : SCCAA
    {
        public IAspect IAspect { get { return (IAspect)ICCAA; } }
    }

    /// <summary>
    /// A live caste, adapter or aspect, loaded from its element of the description file.
    /// </summary>
    public abstract class HCCAA : ICCAA, INamed
    {
        public string PersistentID { get; private set; }
        public ProfileControllingOptions ProfileControlling { get; private set; }
        public List<Feature> Features { get; } = new List<Feature>();

        protected HCCAA(XmlElement xml, string id)
        {
            PersistentID = id;
            string controlling = xml.GetAttribute("controlling");
            ProfileControlling = (ProfileControllingOptions)Enum.Parse(typeof(ProfileControllingOptions), (controlling.Length > 0) ? controlling : "LogonProfile, NamedProfile");

            foreach (XmlElement featureXml in xml.SelectNodes("Feature"))
            {
                Feature feature = new Feature { PersistentID = featureXml.GetAttribute("name") };
                foreach (XmlElement propertyXml in featureXml.SelectNodes("Property"))
                {
                    string value = propertyXml.GetAttribute("value");
                    feature.Properties.Add(new Property { PersistentID = propertyXml.GetAttribute("name"), Value = value, Default = propertyXml.HasAttribute("default") ? propertyXml.GetAttribute("default") : value });
                }
                Features.Add(feature);
            }
        }

        /// <summary>
        /// The live property, or null; the host reads and changes a live value through it.
        /// </summary>
        public Property GetProperty(string featureId, string propertyId)
        {
            Feature feature = Features.Find(f => f.PersistentID == featureId);
            return (feature == null) ? null : feature.Properties.Find(p => p.PersistentID == propertyId);
        }

        public void Put(SCCAA sCcaa, bool notify, PutType putType)
        {
            foreach (Feature feature in sCcaa.Features)
            {
                foreach (Property property in feature.Properties)
                {
                    Property live = GetProperty(feature.PersistentID, property.PersistentID);
                    if (live != null)
                    {
                        live.Value = property.Value;
                    }
                }
            }
        }

        public bool ShouldApplyProfile(ProfileControllingOptions profileType)
        {
            return (ProfileControlling & profileType) == profileType;
        }

        public void SetXmlFragment(string featureId, string propertyId, XmlElement element)
        {
            Property live = GetProperty(featureId, propertyId);
            if (live != null)
            {
                live.Fragment = element;
            }
        }

        protected T Fill<T>(T snapshot) where T : SCCAA
        {
            snapshot.ICCAA = this;
            snapshot.PersistentID = PersistentID;
            snapshot.ProfileControlling = ProfileControlling;
            snapshot.Features.AddRange(Features.Select(f => f.Copy()));
            return snapshot;
        }
    }

    public class HAspect : HCCAA, IAspect
    {
        public HAspect(XmlElement xml) : base(xml, xml.GetAttribute("name"))
        {
        }

        public SAspect SAspect { get { return Fill(new SAspect()); } }
    }

    public class HAdapter : HCCAA, IAdapter
    {
        public string UDID { get; private set; }
        public bool Active { get; private set; }
        public bool Present { get; set; }
        public List<HAspect> Aspects { get; } = new List<HAspect>();

        public HAdapter(XmlElement xml) : base(xml, xml.GetAttribute("id"))
        {
            UDID = xml.GetAttribute("name");
            Active = xml.GetAttribute("active") != "false";
            Present = xml.GetAttribute("present") != "false";
            Aspects.AddRange(xml.SelectNodes("Aspect").Cast<XmlElement>().Select(a => new HAspect(a)));
        }

        public SAdapter SAdapter
        {
            get
            {
                SAdapter sAdapter = Fill(new SAdapter { UDID = UDID, Active = Active, Present = Present });
                sAdapter.Aspects.AddRange(Aspects.Select(a => a.SAspect));
                return sAdapter;
            }
        }
    }

    public class HCaste : HCCAA, ICaste
    {
        private bool Graphics_;

        public List<HAdapter> Adapters { get; } = new List<HAdapter>();

        public HCaste(XmlElement xml) : base(xml, xml.GetAttribute("name"))
        {
            Graphics_ = xml.GetAttribute("graphics") == "true";
            Adapters.AddRange(xml.SelectNodes("Adapter").Cast<XmlElement>().Select(a => new HAdapter(a)));
        }

        public SCaste SCaste
        {
            get
            {
                SCaste sCaste = Fill(Graphics_ ? new Caste.Graphics.Shared.SGraphicsCaste() : new SCaste());
                sCaste.Adapters.AddRange(Adapters.Select(a => a.SAdapter));
                return sCaste;
            }
        }

        public int GetNumberOfAdapters()
        {
            return Adapters.Count;
        }

        public SAdapter GetSAdapter(int index)
        {
            return Adapters[index].SAdapter;
        }

        /// <summary>
        /// Fits a predefined profile's caste to this machine: an Adapter element with no name stands for
        /// every present adapter; one named with the UDID of no present adapter is left out for a later try.
        /// </summary>
        public XmlElement ResolveProfileXml(XmlElement casteXml, out bool retryLater)
        {
            retryLater = false;
            XmlElement resolved = (XmlElement)casteXml.CloneNode(true);

            foreach (XmlElement adapterXml in resolved.SelectNodes("Adapter").Cast<XmlElement>().ToList())
            {
                string udid = adapterXml.GetAttribute("name");

                if (udid.Length == 0)
                {
                    foreach (HAdapter adapter in Adapters.Where(a => a.Present))
                    {
                        XmlElement copy = (XmlElement)resolved.InsertBefore(adapterXml.CloneNode(true), adapterXml);
                        copy.SetAttribute("name", adapter.UDID);
                    }
                    resolved.RemoveChild(adapterXml);
                }
                else if (!Adapters.Exists(a => a.Present && (a.UDID == udid)))
                {
                    resolved.RemoveChild(adapterXml);
                    retryLater = true;
                }
            }

            return resolved;
        }
    }

    public class XCasteBase
    {
        public HCaste RefCaste { get; internal set; }
    }

    public class XCastesBase : List<XCasteBase>
    {
        public XCasteBase Get(int index)
        {
            return this[index];
        }
    }

    /// <summary>
    /// The runtime: its castes, loaded from a description file whose root element holds Caste elements.
    /// Apply stands for the runtime putting its settings to work and tells its listeners.
    /// </summary>
    public class HComponent : IComponent
    {
        public XCastesBase CasteList { get; } = new XCastesBase();

        public event NotifyComponent ComponentUpdated;

        public HComponent(string descriptionFile)
        {
            XmlDocument description = new XmlDocument();
            description.Load(descriptionFile);

            foreach (XmlElement casteXml in description.DocumentElement.SelectNodes("Caste"))
            {
                CasteList.Add(new XCasteBase { RefCaste = new HCaste(casteXml) });
            }
        }

        public HCaste GetCaste(string name)
        {
            XCasteBase caste = CasteList.Find(c => c.RefCaste.PersistentID == name);
            return (caste == null) ? null : caste.RefCaste;
        }

        public string[] GetSCasteNames()
        {
            return CasteList.Select(c => c.RefCaste.PersistentID).ToArray();
        }

        public SCaste GetSCaste(string name)
        {
            HCaste caste = GetCaste(name);
            return (caste == null) ? null : caste.SCaste;
        }

        public void Apply(Dictionary<string, object> parameters)
        {
            ComponentUpdated?.Invoke(new SComponent());
        }
    }
}

namespace PRIRETIA.ACE.CLI.Caste.Graphics.Shared
{
    public class SGraphicsCaste : Foundation.SCaste
    {
        public static readonly string DisplaysManager_Name = "DisplaysManager";
        public static readonly string DisplaysOptions_Name = "DisplaysOptions";
    }
}
