/*
 * Declares the contract for a file download that runs either as a direct Download call returning
 * its result, or on a download thread that callers can pause, resume, cancel, stop, join and
 * follow through events.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using log4net;

namespace Ixtelin.Updater
{
	public interface IDownloader
	{
		bool IsDownloaded { get; }
		string CRC { get; set; }
		long ContentLength { get; set; }

		event EventHandler<DownloadCompleteEventArgs> DownloadCompleted;
		event EventHandler<DownloadProgressEventArgs> DownloadProgress;
		event EventHandler<DownloadPausedEventArgs> DownloadPaused;

		DownloadResult Download();
		void StartDownload();
		void Pause();
		void Resume();
		void Cancel();
		void Stop();
		void JoinDownloadThread();
		bool JoinDownloadThread(TimeSpan timeout);
		bool JoinDownloadThread(int millisecondsTimeout);
	}
}
