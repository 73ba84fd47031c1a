using System;

namespace Ixtelin.Updater
{
    /// <summary>
    /// Carries the outcome of a download started with IDownloader.StartDownload.
    /// </summary>
    public class DownloadCompleteEventArgs : EventArgs
    {
        public DownloadCompleteEventArgs(DownloadResult result)
        {
            Result = result;
        }

        public DownloadResult Result { get; private set; }
    }
}
