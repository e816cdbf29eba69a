/*
 * Shared strings: mutex names for the push application and the Update Manager, the push
 * command-line switch, the manager's file name, a settings folder name, and keys for remoting
 * channel properties.
 */
namespace Torlalor.UpdateManager.Utilities
{
    public static class UpdateManagerConstants
    {
        public const string PushMutexName = "Torlalor.UpdateManager.PushApp";
        public const string UpdateManagerMutexString = "Torlalor.UpdateManager";
        public const string PushAppArguments = "/push";
        public const string UpdateManagerFileName = "UpdateManager.exe";
        public const string SettingsFolder = "Settings";
        public const string PropertyKeyPortName = "portName";
        public const string PropertyKeyChannelName = "name";
        public const string PropertyKeyUseSecureChannels = "secure";
        public const string PropertyKeyProtectionLevel = "protectionLevel";
        public const string PropertyKeyExclusiveAddressUse = "exclusiveAddressUse";
        public const string PropertyKeyAuthorizedGroup = "authorizedGroup";
    }
}
