using System;

namespace Agilent.Analytical.FirmwareReleaseMTD
{
    /// <summary>
    /// Release package of the module, written with BinaryFormatter: a tag and an image for each of
    /// its four parts, and the release notes.
    /// </summary>
    [Serializable]
    public class FirmwareReleaseMTD
    {
        public string UITag { get; set; }
        public byte[] UIBin { get; set; }
        public string ResourceTag { get; set; }
        public byte[] ResourceBin { get; set; }
        public string LogicTag { get; set; }
        public byte[] LogicBin { get; set; }
        public string HardwareTag { get; set; }
        public byte[] HardwareBin { get; set; }
        public string ReleaseNote { get; set; }
    }
}
