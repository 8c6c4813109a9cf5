// Stand-in for the firmware-update host program that loads the panel: its event types and device
// base. The host itself is not part of this project.
using System;

namespace Agilent.Analytical.FirmwareUpdate
{
    public delegate void ConnectionEventHandler(object sender, EventArgs e);

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(bool disconnected)
        {
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int progress)
        {
            Progress = progress;
        }

        public int Progress { get; private set; }
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(string status)
        {
            Status = status;
        }

        public string Status { get; private set; }
    }

    public class UpdateCompletedEventArgs : EventArgs
    {
        public UpdateCompletedEventArgs(bool updateResult)
        {
            UpdateResult = updateResult;
        }

        public bool UpdateResult { get; private set; }
    }

    public class FirmwareUpdateRequestEventArgs : EventArgs
    {
        public FirmwareUpdateRequestEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }
    }

    public class UpdateableDevice
    {
        public UpdateableDevice()
        {
        }

        public UpdateableDevice(string model, string serial)
        {
        }
    }
}
