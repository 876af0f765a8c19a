/*
 * Only an interface, so it carries no behaviour of its own: the calls a client makes to list,
 * create, delete and apply named profiles, apply a logon profile to an adapter, get a composition
 * string for given controlling options, remove profile shortcuts and revert user changes in
 * imported profiles.
 */
using ACE_CLI_Foundation = PRIRETIA.ACE.CLI.Foundation;

namespace PRIRETIA.ACE.APM.Foundation
{
    /// <summary>
    /// What the profile manager offers its clients, reached through Communications.ConnectToObject("ProfileManager").
    /// </summary>
    public interface IProfileManager
    {
        NamedProfileDescriptor[] GetNamedProfiles();

        void CreateNamedProfile(NamedProfileDescriptor namedProfile);

        void DeleteNamedProfile(string profileName);

        void ApplyNamedProfile(string profileName);

        void ApplyNamedProfile(string profileName, bool needToShowMessage);

        void ApplyNamedProfile(string profileName, string appliedCaste, string appliedAdapter);

        void ApplyLogonProfileToAdapter(string casteName, string adapterName);

        string GetCcaaComposition(ACE_CLI_Foundation.ProfileControllingOptions controllingOptions);

        void RemoveProfileShortcuts();

        void RevertUserChangesInImportedProfiles();
    }
}
