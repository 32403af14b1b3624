/*
 * Data holders that carry each call type's prefix and digit length as strings between the UI and
 * CallTypesExtensions.
 */
namespace ExtensionUtils.CallTypes
{
    public class UiCallTypeInfo
    {
        public string Prefix { get; set; }
        public string DigitsLength { get; set; }
    }

    public class UiCallTypesInfo
    {
        public UiCallTypeInfo Local { get; set; }
        public UiCallTypeInfo National { get; set; }
        public UiCallTypeInfo Mobile { get; set; }
        public UiCallTypeInfo International { get; set; }
    }
}
