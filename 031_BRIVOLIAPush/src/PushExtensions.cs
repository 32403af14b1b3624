/*
 * Push helpers shared with the other parts: the delivery types of S_PUSH records by kind (for
 * DeletePushDevices) and the VAPID keys of browser (Web Push) subscriptions. The key pair lives in
 * the parameters VAPID_PUBLIC_KEY and VAPID_PRIVATE_KEY; it is made the first time it is asked
 * for, so browsers always get a public key to subscribe with. The VAPID subject is the sender
 * address of the system's notifications (MLFROMADDR).
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using WebPush;

namespace _BRIVOLIA.Push
{
    public static class PushExtensions
    {
        /// <summary>Registrations of the mobile apps (FCM, Huawei, APNs variants).</summary>
        public static readonly string[] PhonePushes = { "A", "H", "I", "IV", "IS", "IC" };
        /// <summary>Browser subscriptions (Web Push).</summary>
        public static readonly string[] VapidPushes = { "V" };
        /// <summary>Every record of an extension, "F" records (which get no push) too.</summary>
        public static readonly string[] AllPushes = { "A", "H", "I", "IV", "IS", "IC", "V", "F" };

        public static string GetVapidPublicKey(this IPhoneSystem phoneSystem) => phoneSystem.GetVapidDetais().PublicKey;

        public static VapidKeys GetVapidDetais(this IPhoneSystem phoneSystem)
        {
            var publicKey = phoneSystem.GetParameterValue("VAPID_PUBLIC_KEY");
            var privateKey = phoneSystem.GetParameterValue("VAPID_PRIVATE_KEY");
            if (string.IsNullOrEmpty(publicKey) || string.IsNullOrEmpty(privateKey))
            {
                var keys = VapidHelper.GenerateVapidKeys();
                (publicKey, privateKey) = (keys.PublicKey, keys.PrivateKey);
                phoneSystem.SetParameter("VAPID_PRIVATE_KEY", privateKey);
                phoneSystem.SetParameter("VAPID_PUBLIC_KEY", publicKey);
            }
            return new VapidKeys("mailto:" + phoneSystem.GetParameterValue(ParameterDefinitions.ReplyAddr.Name), publicKey, privateKey);
        }
    }

    /// <summary>
    /// The VAPID details of a send; Expiration is the Unix time the signature ends (-1: the
    /// library's default of 12 hours).
    /// </summary>
    public sealed record VapidKeys(string Subject, string PublicKey, string PrivateKey)
    {
        public long Expiration { get; init; } = -1;

        public static implicit operator VapidDetails(VapidKeys keys) =>
            new VapidDetails(keys.Subject, keys.PublicKey, keys.PrivateKey) { Expiration = keys.Expiration };
    }
}
