// Stand-in for the firmware-update host program that loads the panel: the base of a device's
// release driver. The host itself is not part of this project.
namespace Agilent.Analytical.FirmwareUpdate
{
    public abstract class FirmwareRelease
    {
        public delegate void ProgressChangedEventHandler(object sender, ProgressEventArgs e);
        public delegate void StatusChangedEventHandler(object sender, StatusEventArgs e);
        public delegate void UpdateCompletedEventHandler(object sender, UpdateCompletedEventArgs e);

        public event ProgressChangedEventHandler ProgressChanged;
        public event StatusChangedEventHandler StatusChanged;
        public event UpdateCompletedEventHandler UpdateCompleted;
        /// <summary>
        /// Lets the host panel know that the release has let its device go.
        /// </summary>
        public event ConnectionEventHandler Disconnected;

        public string ReleaseNotes { get; set; }

        public abstract UpdateableDevice ConnectedDevice { get; }

        public abstract bool RebootAfterUpdate { get; }

        public abstract void BeginUpdate(string fwUpdateFile);

        public abstract bool Connect(string ipAddress, int portNum);

        public abstract void Disconnect();

        protected void OnProgressChanged(ProgressEventArgs e)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, e);
            }
        }

        protected void OnStatusChanged(StatusEventArgs e)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, e);
            }
        }

        protected void OnUpdateCompleted(UpdateCompletedEventArgs e)
        {
            if (UpdateCompleted != null)
            {
                UpdateCompleted(this, e);
            }
        }

        protected void OnDisconnected(DisconnectedEventArgs e)
        {
            if (Disconnected != null)
            {
                Disconnected(this, e);
            }
        }
    }
}
