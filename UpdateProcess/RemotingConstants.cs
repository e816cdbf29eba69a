/*
 * Names and security settings for the IPC remoting channel that publishes the push controller: a
 * secure channel with EncryptAndSign protection.
 */
using System.Net.Security;

namespace Torlalor.UpdateManager.Remoting
{
    public static class RemotingConstants
    {
        public const string PushUIAppChannelName = "PushUIAppChannel";
        public const string PushUIAppPortName = "PushUIAppPort";
        public const string PushUIName = "PushUI";
        public const bool UseSecureChannels = true;
        public const ProtectionLevel ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
    }
}
