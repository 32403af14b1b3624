namespace GenericUtilsNet
{
    /// <summary>Authorization policy names, used through nameof (e.g. "XRecordings").</summary>
    public enum PolicyName
    {
        XRecordings,
    }
}
