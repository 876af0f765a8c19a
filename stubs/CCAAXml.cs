// Stand-in for the runtime's XML builder and importer (PRIRETIA.ACE.CLI.Foundation.Private and .XML): they
// write snapshots of castes as profile XML, and read profile XML back into snapshots, raising the events
// through which the profile manager filters parts and binds live settings to XML elements.
// The shape: <Caste name=""><Groups/><Feature name=""><Property name="" value=""/></Feature>
// <Adapter name="UDID">features<Aspect name="">features</Aspect></Adapter></Caste>
using System.Xml;
using PRIRETIA.ACE.CLI.Foundation.Private;

namespace PRIRETIA.ACE.CLI.Foundation.Private
{
    public delegate void CCAAXmlBuilderEventDelegate(object sender, CCAAXmlBuilderEvent e);

    public class CCAAXmlBuilderEvent
    {
        public SCCAA CcaaObject { get; set; }
        public Feature Feature { get; set; }
        public Property Property { get; set; }
        public XmlElement CccaaXmlElement { get; set; }
        public bool Skip { get; set; }
    }

    public class CCAAXmlBuilder
    {
        public enum IncludedValues { Ids, NonDefaultValues }

        private readonly ProfileControllingOptions Type_;
        private readonly IncludedValues Values_;

        public CCAAXmlBuilderEventDelegate OnCasteBeingAdded;
        public CCAAXmlBuilderEventDelegate OnCasteFeaturesBeingAdded;
        public CCAAXmlBuilderEventDelegate OnAdapterBeingAdded;
        public CCAAXmlBuilderEventDelegate OnAdapterFeaturesBeingAdded;
        public CCAAXmlBuilderEventDelegate OnAspectBeingAdded;

        public event CCAAXmlBuilderEventDelegate OnAdapterAdded;
        public event CCAAXmlBuilderEventDelegate OnPropertyAdded;

        /// <summary>
        /// The seven flags choose parts of the real runtime's output; this stand-in writes every part.
        /// </summary>
        public CCAAXmlBuilder(ProfileControllingOptions type, IncludedValues values, bool a, bool b, bool c, bool d, bool e, bool f, bool g)
        {
            Type_ = type;
            Values_ = values;
        }

        internal bool Controls(SCCAA sCcaa)
        {
            return (sCcaa.ProfileControlling & Type_) == Type_;
        }

        internal static XmlElement Child(XmlElement parent, string tag, string name)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if ((node.Name == tag) && (((XmlElement)node).GetAttribute("name") == name))
                {
                    return (XmlElement)node;
                }
            }

            return null;
        }

        private bool Skipped(CCAAXmlBuilderEventDelegate handler, SCCAA sCcaa)
        {
            CCAAXmlBuilderEvent e = new CCAAXmlBuilderEvent { CcaaObject = sCcaa };
            if (handler != null)
            {
                handler(this, e);
            }

            return e.Skip;
        }

        private XmlElement Create(XmlDocument document, string tag, string name)
        {
            XmlElement element = document.CreateElement(tag);
            element.SetAttribute("name", name);
            return element;
        }

        private void AddFeatures(XmlElement parent, SCCAA sCcaa)
        {
            foreach (Feature feature in sCcaa.Features)
            {
                XmlElement featureXml = Create(parent.OwnerDocument, "Feature", feature.PersistentID);

                foreach (Property property in feature.Properties)
                {
                    if ((Values_ == IncludedValues.Ids) || (property.Value != property.Default))
                    {
                        XmlElement propertyXml = (XmlElement)featureXml.AppendChild(Create(parent.OwnerDocument, "Property", property.PersistentID));
                        propertyXml.SetAttribute("value", property.Value);
                        OnPropertyAdded?.Invoke(this, new CCAAXmlBuilderEvent { CcaaObject = sCcaa, Feature = feature, Property = property, CccaaXmlElement = propertyXml });
                    }
                }

                if (featureXml.HasChildNodes)
                {
                    parent.AppendChild(featureXml);
                }
            }
        }

        /// <summary>
        /// The caste's element, not appended to the document, or null when the caste is not controlled by
        /// this builder's profile type or a handler skips it.
        /// </summary>
        public XmlElement BuildCasteXml(XmlDocument document, SCaste sCaste)
        {
            if (!Controls(sCaste) || Skipped(OnCasteBeingAdded, sCaste))
            {
                return null;
            }

            XmlElement casteXml = Create(document, "Caste", sCaste.PersistentID);
            casteXml.AppendChild(document.CreateElement("Groups"));

            if (!Skipped(OnCasteFeaturesBeingAdded, sCaste))
            {
                AddFeatures(casteXml, sCaste);
            }

            foreach (SAdapter sAdapter in sCaste.Adapters)
            {
                XmlElement adapterXml = BuildAdapterXml(document, sAdapter);
                if (adapterXml != null)
                {
                    casteXml.AppendChild(adapterXml);
                }
            }

            return casteXml;
        }

        internal XmlElement BuildAdapterXml(XmlDocument document, SAdapter sAdapter)
        {
            if (!Controls(sAdapter) || !sAdapter.Active || !sAdapter.Present || Skipped(OnAdapterBeingAdded, sAdapter))
            {
                return null;
            }

            XmlElement adapterXml = Create(document, "Adapter", sAdapter.UDID);

            if (!Skipped(OnAdapterFeaturesBeingAdded, sAdapter))
            {
                AddFeatures(adapterXml, sAdapter);
            }

            foreach (SAspect sAspect in sAdapter.Aspects)
            {
                if (Controls(sAspect) && !Skipped(OnAspectBeingAdded, sAspect))
                {
                    AddFeatures((XmlElement)adapterXml.AppendChild(Create(document, "Aspect", sAspect.PersistentID)), sAspect);
                }
            }

            OnAdapterAdded?.Invoke(this, new CCAAXmlBuilderEvent { CcaaObject = sAdapter, CccaaXmlElement = adapterXml });
            return adapterXml;
        }
    }
}

namespace PRIRETIA.ACE.CLI.Foundation.Private.XML
{
    public delegate void CCAAXmlImporterEventDelegate(object sender, CCAAXmlImporterEvent e);

    public class CCAAXmlImporterEvent : CCAAXmlBuilderEvent
    {
        public ProfileControllingOptions ProfileType { get; set; }
    }

    public class CCAAXmlImporter
    {
        private readonly CCAAXmlBuilder Builder_;
        private readonly ProfileControllingOptions Type_;
        private readonly bool AddMissingAdapters_;

        public CCAAXmlImporterEventDelegate OnAdapterBeingUpdated;

        public event CCAAXmlImporterEventDelegate OnPropertyUpdated;
        public event CCAAXmlImporterEventDelegate OnAspectUpdated;
        public event CCAAXmlImporterEventDelegate OnAdapterUpdated;
        public event CCAAXmlImporterEventDelegate OnCasteUpdated;

        public event CCAAXmlBuilderEventDelegate OnAdapterAdded
        {
            add { Builder_.OnAdapterAdded += value; }
            remove { Builder_.OnAdapterAdded -= value; }
        }

        public event CCAAXmlBuilderEventDelegate OnPropertyAdded
        {
            add { Builder_.OnPropertyAdded += value; }
            remove { Builder_.OnPropertyAdded -= value; }
        }

        public CCAAXmlImporter(ProfileControllingOptions type, bool a, bool b, bool addMissingAdapters, CCAAXmlBuilder.IncludedValues values)
        {
            Type_ = type;
            AddMissingAdapters_ = addMissingAdapters;
            Builder_ = new CCAAXmlBuilder(type, values, a, b, false, false, false, false, false);
        }

        public CCAAXmlImporter(ProfileControllingOptions type, bool a, bool b, bool addMissingAdapters, CCAAXmlBuilder.IncludedValues values, bool c, bool d)
            : this(type, a, b, addMissingAdapters, values)
        {
        }

        private CCAAXmlImporterEvent Raise(CCAAXmlImporterEventDelegate handler, SCCAA sCcaa, Feature feature = null, Property property = null, XmlElement element = null)
        {
            CCAAXmlImporterEvent e = new CCAAXmlImporterEvent { CcaaObject = sCcaa, Feature = feature, Property = property, CccaaXmlElement = element, ProfileType = Type_ };
            handler?.Invoke(this, e);
            return e;
        }

        /// <summary>
        /// Reads into the snapshot the values that the element holds for its features; values for
        /// anything the snapshot lacks are skipped.
        /// </summary>
        private void ReadFeatures(XmlElement xml, SCCAA sCcaa)
        {
            foreach (Feature feature in sCcaa.Features)
            {
                XmlElement featureXml = CCAAXmlBuilder.Child(xml, "Feature", feature.PersistentID);

                foreach (Property property in feature.Properties)
                {
                    XmlElement propertyXml = (featureXml == null) ? null : CCAAXmlBuilder.Child(featureXml, "Property", property.PersistentID);
                    if (propertyXml != null)
                    {
                        property.Value = propertyXml.GetAttribute("value");
                        Raise(OnPropertyUpdated, sCcaa, feature, property, propertyXml);
                    }
                }
            }
        }

        public void ImportCaste(XmlElement casteXml, SCaste sCaste)
        {
            XmlElement groupsXml = casteXml["Groups"];

            foreach (SAdapter sAdapter in sCaste.Adapters)
            {
                if (!Builder_.Controls(sAdapter) || !sAdapter.Active || !sAdapter.Present)
                {
                    continue;
                }

                XmlElement adapterXml = CCAAXmlBuilder.Child(casteXml, "Adapter", sAdapter.UDID);

                if (adapterXml != null)
                {
                    if (!Raise(OnAdapterBeingUpdated, sAdapter).Skip)
                    {
                        ImportAdapter(adapterXml, groupsXml, sAdapter);
                    }
                }
                else if (AddMissingAdapters_)
                {
                    UpdateXmlWithNewAdapter(casteXml, groupsXml, sAdapter);
                }
            }

            ReadFeatures(casteXml, sCaste);
            Raise(OnCasteUpdated, sCaste);
        }

        public void ImportAdapter(XmlElement adapterXml, XmlElement groupsXml, SAdapter sAdapter)
        {
            ReadFeatures(adapterXml, sAdapter);

            foreach (SAspect sAspect in sAdapter.Aspects)
            {
                XmlElement aspectXml = CCAAXmlBuilder.Child(adapterXml, "Aspect", sAspect.PersistentID);
                if (aspectXml != null)
                {
                    ReadFeatures(aspectXml, sAspect);
                    Raise(OnAspectUpdated, sAspect);
                }
            }

            Raise(OnAdapterUpdated, sAdapter);
        }

        public void UpdateXmlWithNewAdapter(XmlElement casteXml, XmlElement groupsXml, SAdapter sAdapter)
        {
            XmlElement adapterXml = Builder_.BuildAdapterXml(casteXml.OwnerDocument, sAdapter);
            if (adapterXml != null)
            {
                casteXml.AppendChild(adapterXml);
            }
        }
    }
}
