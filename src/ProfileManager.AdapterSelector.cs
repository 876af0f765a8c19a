/*
 * Limits a profile import to one adapter: the handler marks each importer event skipped unless its
 * object is an adapter whose UDID equals the identifier given at construction.
 */
using System;

using ACE_CLI_Foundation = PRIRETIA.ACE.CLI.Foundation;
using ACE_CLI_Foundation_Private_XML = PRIRETIA.ACE.CLI.Foundation.Private.XML;

namespace PRIRETIA.ACE.APM.Server
{
    public partial class ProfileManager
    {
        private sealed class AdapterSelector
        {
            private string AdapterUDID_;

            public AdapterSelector(string adapterUDID)
            {
                AdapterUDID_ = adapterUDID;
            }

            public void OnAdapterBeingApplied(object sender, ACE_CLI_Foundation_Private_XML.CCAAXmlImporterEvent e)
            {
                bool skip = true;

                if ((e.CcaaObject != null) && (e.CcaaObject is ACE_CLI_Foundation.SAdapter))
                {
                    ACE_CLI_Foundation.SAdapter sAdapter = e.CcaaObject as ACE_CLI_Foundation.SAdapter;
                    // Invariant-culture comparison is case-sensitive, so a UDID differing only in
                    // letter case is skipped.
                    skip = !AdapterUDID_.Equals(sAdapter.UDID, StringComparison.InvariantCulture);
                }

                e.Skip = skip;
            }
        }
    }
}
