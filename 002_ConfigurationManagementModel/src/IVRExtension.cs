/*
 * Stores voice-menu settings as named properties on an IVR, each defined by a parameter object
 * with a key, a description and a default, and exposes typed getters and setters for them.
 * GetIVRType classifies a menu by combining its stored legacy type number with the system-wide
 * hotel IVR parameter, read through IsWakeupIVR. The result therefore depends on both the menu's
 * own properties and the phone-system state.
 */
using ExtensionUtils;
using ExtensionUtils.Ivr;
using GenericUtilsNet;

using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public static class IVRExtension
    {
        internal static readonly BoolParameterObj IVRPinProtect = new BoolParameterObj(IvrUtils.PinProtection, "PIN protect IVR", false);
        internal static readonly BoolParameterObj IVRHolidayService = new BoolParameterObj("ENABLE_HOLIDAYSERVICEIVR", "Specifies if this Ivr has Holiday Service enabled", false);
        internal static readonly StringParameterObj IVRExternalLink = new StringParameterObj("EXTERNALLINK", "External link for External IVR", string.Empty);
        internal static readonly StringParameterObj IVRInvalidKeyForwardDn = new StringParameterObj("REDIRECT_UNKNOWN_TO", "When an invalid key press is pressed in a digital Receptionist transfer to some destination", string.Empty);
        internal static readonly IntParameterObj IVRType = new IntParameterObj("IVRTYPE", "IVR Type", (int)IVRTypeEnum.Default);
        internal static readonly StringParameterObj IVRScriptPath = new StringParameterObj("IVR_SCRIPT_PATH", "Script path", string.Empty);
        internal static readonly BoolParameterObj IVRCollectUserInput = new BoolParameterObj("IVR_SCRIPT_COLLECT", "Collect user input before launching script", false);
        /// <summary>
        /// Input collection uses a length of 8 when no length is stored.
        /// </summary>
        internal static readonly IntParameterObj IVRInputLength = new IntParameterObj("IVR_INPUT_LEN", "Length of user data to collect", 8);
        internal static readonly BoolParameterObj IVRScriptConfirm = new BoolParameterObj("IVR_SCRIPT_CONFIRM", "Play user input back and request confirmation", false);

        /// <summary>
        /// Answers in three states: true when the hotel IVR parameter names this menu's number,
        /// false when the parameter is empty or names no existing DN, and null when it names some
        /// other existing DN.
        /// </summary>
        public static bool? IsWakeupIVR(this IVR ivr, IPhoneSystem phoneSystem)
        {
            var hotelSettings = phoneSystem.GetParameterValue(ParameterDefinitions.HotelIvr.Name);
            if (hotelSettings == ivr?.Number)
            {
                return true;
            }
            else if (string.IsNullOrEmpty(hotelSettings) || phoneSystem.GetDNByNumber(hotelSettings) == null)
            {
                return false;
            }

            return null;
        }

        public static IVRType GetIVRType(this IVR IVR, IPhoneSystem phoneSystem)
        {
            // This is the raw stored number, and the checks below compare it with LegacyIVRType
            // values.
            var type = GetIvrType(IVR);

            // The holiday IVR is checked first, so a scripted or biometric type stored on it is
            // reported as Default even when it is also the hotel IVR.
            if (IVR.Number == Constants.HolIvrName)
            {
                if (type == (int)LegacyIVRType.ScriptBased || type == (int)LegacyIVRType.Biometrics)
                {
                    return ConfigurationManagementModel.IVRType.Default;
                }
            }


            // Only true selects Wakeup, while null and false both fall through to the stored type.
            if (IsWakeupIVR(IVR, phoneSystem) == true)
            {
                return ConfigurationManagementModel.IVRType.Wakeup;

            }
            if (GetIvrType(IVR) == (int)LegacyIVRType.CodeBased)
            {
                return ConfigurationManagementModel.IVRType.CodeBased;
            }
            if (GetIvrType(IVR) == (int)LegacyIVRType.ScriptBased)
            {
                return ConfigurationManagementModel.IVRType.ScriptBased;
            }

            // Any other stored value, including a biometric type on an ordinary menu, ends up as
            // Default.
            return ConfigurationManagementModel.IVRType.Default;
        }

        public static int GetInputLength(this IVR ivr) => ivr.GetProperty(IVRInputLength);
        public static void SetInputLength(this IVR ivr, int value) => ivr.SetProperty(IVRInputLength, value);

        public static void SetPinProtect(this IVR ivr, bool value) => ivr.SetProperty(IVRPinProtect, value);
        public static string GetScriptPath(this IVR ivr) => ivr.GetProperty(IVRScriptPath);
        public static void SetScriptPath(this IVR ivr, string value) => ivr.SetProperty(IVRScriptPath, value);

        public static bool GetCollectUserInput(this IVR ivr) => ivr.GetProperty(IVRCollectUserInput);
        public static void SetCollectUserInput(this IVR ivr, bool value) => ivr.SetProperty(IVRCollectUserInput, value);

        public static bool GetHolidayService(this IVR ivr) => ivr.GetProperty(IVRHolidayService);
        public static void SetHolidayService(this IVR ivr, bool value) => ivr.SetProperty(IVRHolidayService, value);
        public static int GetIvrType(this IVR ivr) => ivr.GetProperty(IVRType);
        public static void SetIvrType(this IVR ivr, int value) => ivr.SetProperty(IVRType, value);

        /// <summary>
        /// A menu counts as external whenever its external link property holds any value, and the
        /// link's content is not checked.
        /// </summary>
        public static bool IsExternalIVR(this IVR ivr) => !ivr.IsPropertyEmpty(IVRExternalLink.Name);

        public static string GetInvalidKeyForwardDn(this IVR ivr) => ivr.GetProperty(IVRInvalidKeyForwardDn);
        /// <summary>
        /// Stores the number as given, and nothing here checks that it names an existing DN.
        /// </summary>
        public static void SetInvalidKeyForwardDn(this IVR ivr, string number) => ivr.SetProperty(IVRInvalidKeyForwardDn, number);
    }
}
