/*
 * Event data for download progress, with no fields of its own.
 */
using System;

namespace Ixtelin.Updater
{
    public class DownloadProgressEventArgs : EventArgs
    {
    }
}
