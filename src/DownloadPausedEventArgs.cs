/*
 * Event data for a paused download, with no fields of its own.
 */
using System;

namespace Ixtelin.Updater
{
    public class DownloadPausedEventArgs : EventArgs
    {
    }
}
