namespace GenericUtilsNet.Extensions
{
    public static class SizeExtensions
    {
        /// <summary>A byte count in the largest unit it exceeds, one decimal: 524288000 gives "500.0 Mb".</summary>
        public static string GetSizeString(this ulong size)
        {
            const ulong kb = 1024, mb = kb * 1024, gb = mb * 1024;
            if (size > gb)
                return ((double)size / gb).ToString("N1") + " Gb";
            if (size > mb)
                return ((double)size / mb).ToString("N1") + " Mb";
            if (size > kb)
                return ((double)size / kb).ToString("N1") + " Kb";
            return size + " bytes";
        }
    }
}
