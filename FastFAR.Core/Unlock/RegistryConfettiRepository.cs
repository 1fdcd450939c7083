/*
 * Stores the confetti string as value NEV_A under a current-user registry path. CreateSubKey opens
 * or creates each level, so Load works before any save and then returns an empty string.
 */
using Microsoft.Win32;

namespace FastFAR.Core.Unlock
{
    public class RegistryConfettiRepository : IConfettiRepository
    {
        public string Load()
        {
            return GetRegistryKey().GetValue("NEV_A", string.Empty).ToString();
        }

        public void Save(string confetti)
        {
            GetRegistryKey().SetValue("NEV_A", confetti);
        }

        private RegistryKey GetRegistryKey()
        {
            return Registry.CurrentUser.CreateSubKey("SOFTWARE")
                .CreateSubKey("VB and VBA Program Settings")
                .CreateSubKey("DS_FAF")
                .CreateSubKey("ID_KAL");
        }
    }
}
