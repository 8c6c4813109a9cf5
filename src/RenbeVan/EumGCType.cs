namespace RenbeVan
{
    /// <summary>
    /// Type of the gas chromatograph the module sits in, as the UDP probe recognizes it.
    /// </summary>
    public enum EumGCType
    {
        UNKNOWN,
        M78XX,
        M5975T
    }
}
