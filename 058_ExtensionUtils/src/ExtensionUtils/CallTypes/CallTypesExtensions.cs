/*
 * Reads and writes the prefix and digit-length settings for four call types: Local, National,
 * Mobile and International. The extension methods on IPhoneSystem map between UiCallTypesInfo and
 * a CallTypesInfo. CallTypesInfo always holds four CallTypeDescription objects in a fixed order.
 * It loads them from the S_REPORTERCONFIG statistics collection and saves each one back under its
 * own type name. Both extension methods call Load before reading or changing the descriptions.
 */
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.CallTypes
{
    public static class CallTypesExtensions
    {
        /// <summary>
        /// Maps array slots 0 to 3 onto Local, National, Mobile and International in the order the
        /// CallTypesInfo constructor builds them, so reordering that array would swap the UI
        /// sections.
        /// </summary>
        public static UiCallTypesInfo GetCallTypes(this IPhoneSystem _phoneSystem)
        {
            var crti = new CallTypesInfo(_phoneSystem);
            crti.Load();

            return new UiCallTypesInfo
            {
                Local = new UiCallTypeInfo
                {
                    Prefix = crti.CallTypes[0].Prefixes,
                    DigitsLength = crti.CallTypes[0].Lengthes
                },
                National = new UiCallTypeInfo
                {
                    Prefix = crti.CallTypes[1].Prefixes,
                    DigitsLength = crti.CallTypes[1].Lengthes
                },
                Mobile = new UiCallTypeInfo
                {
                    Prefix = crti.CallTypes[2].Prefixes,
                    DigitsLength = crti.CallTypes[2].Lengthes
                },
                International = new UiCallTypeInfo
                {
                    Prefix = crti.CallTypes[3].Prefixes,
                    DigitsLength = crti.CallTypes[3].Lengthes
                }
            };
        }

        /// <summary>
        /// Each of the four UI sections must be non-null because their properties are read
        /// directly. Calling Load first means each description starts from the stored values before
        /// its Prefixes and Lengthes are overwritten.
        /// </summary>
        public static void SaveCallTypes(this IPhoneSystem _phoneSystem, UiCallTypesInfo uiCallTypesInfo)
        {
            var crti = new CallTypesInfo(_phoneSystem);
            crti.Load();

            crti.CallTypes[0].Prefixes = uiCallTypesInfo.Local.Prefix;
            crti.CallTypes[0].Lengthes = uiCallTypesInfo.Local.DigitsLength;
            crti.CallTypes[1].Prefixes = uiCallTypesInfo.National.Prefix;
            crti.CallTypes[1].Lengthes = uiCallTypesInfo.National.DigitsLength;
            crti.CallTypes[2].Prefixes = uiCallTypesInfo.Mobile.Prefix;
            crti.CallTypes[2].Lengthes = uiCallTypesInfo.Mobile.DigitsLength;
            crti.CallTypes[3].Prefixes = uiCallTypesInfo.International.Prefix;
            crti.CallTypes[3].Lengthes = uiCallTypesInfo.International.DigitsLength;

            crti.Save();
        }

    }



    public class CallTypesInfo
    {
        private readonly IPhoneSystem root;
        readonly CallTypeDescription[] _callTypes;
        const string S_REPORTERCONFIG = "S_REPORTERCONFIG";

        public CallTypesInfo(IPhoneSystem root)
        {
            this.root = root;

            _callTypes = new[] {
                new CallTypeDescription(CallType.Local),
                new CallTypeDescription(CallType.National),
                new CallTypeDescription(CallType.Mobile),
                new CallTypeDescription(CallType.International)
            };
        }

        public CallTypeDescription[] CallTypes => _callTypes;

        /// <summary>
        /// First throws InvalidOperationException when callType is not one of the four types built
        /// in the constructor.
        /// </summary>
        public CallTypeDescription this[CallType callType] => CallTypes.First(x => x.Type == callType);

        public void Load()
        {
            using var statReporterConfigCollection = root.InitializeStatistics(S_REPORTERCONFIG).GetDisposer();
            var statReporterConfigEnumerator = statReporterConfigCollection.GetEnumerator();

            foreach (var type in CallTypes)
            {
                // Stored records pair with descriptions by position, not by key. If fewer than
                // four records exist, the loop returns and the remaining descriptions keep their
                // constructed state.
                if (!statReporterConfigEnumerator.MoveNext())
                    return;

                type.Load(statReporterConfigEnumerator.Current);
            }
        }

        public void Save()
        {
            foreach (var type in CallTypes)
            {
                // Each type is written under its enum name as the key, and the using disposes that
                // handle once its save is done.
                using var reporterConfig = root.CreateStatistics(S_REPORTERCONFIG, type.Type.ToString());
                type.Save(reporterConfig);
            }
        }

    }
}
