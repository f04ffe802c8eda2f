/*
 * Two shared agents under current-user software subkeys: Core stores names and data as Base64, and
 * Unity stores them as plain text.
 */
namespace implement.Registry
{
    public static class RegistryHelper
    {
        public static RegistryAgent Core = new RegistryAgent(
            @"SOFTWARE\QUALATIX Limited\AlraNo_CORE", RegistryAgent.EncodingType.Base64, RegistryAgent.RegistryKeyType.CurrentUser);

        public static RegistryAgent Unity = new RegistryAgent(
            @"SOFTWARE\QUALATIX Limited\AlraNo", RegistryAgent.EncodingType.None, RegistryAgent.RegistryKeyType.CurrentUser);
    }
}
