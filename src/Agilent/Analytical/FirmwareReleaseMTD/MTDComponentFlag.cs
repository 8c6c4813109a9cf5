namespace Agilent.Analytical.FirmwareReleaseMTD
{
    /// <summary>
    /// Parts of the module to update; nothing reads it yet.
    /// </summary>
    public enum MTDComponentFlag
    {
    }
}
