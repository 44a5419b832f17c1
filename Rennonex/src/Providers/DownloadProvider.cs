/*
 * Base class for download providers built on BackgroundWorker: ReceiveMediaInfo starts the worker
 * with a URL as its argument, and derived classes publish results through PreviewInfo and read
 * page titles with GetMediaTitle.
 */
#region

using System;
using System.ComponentModel;

#endregion

namespace Rennonex.Providers;

public abstract class DownloadProvider : BackgroundWorker
{
    // defines the PreviewInfo event that app delegates can subscribe to.
    public event EventHandler<MediaInfo> PreviewInfo;

    protected void RaisePreviewInfoEvent(MediaInfo mediaInfo)
    {
        PreviewInfo?.Invoke(this, mediaInfo);
    }

    protected DownloadProvider()
    {
        // Both flags must be set, or the worker's CancelAsync and ReportProgress calls throw
        // InvalidOperationException.
        WorkerSupportsCancellation = true;
        WorkerReportsProgress = true;
    }

    public void ReceiveMediaInfo(YouTubeUrl youTubeUrl)
    {
        // Throws InvalidOperationException if the worker is still busy with an earlier call.
        RunWorkerAsync(youTubeUrl);
    }

    protected virtual string GetMediaTitle(string pageData)
    {
        if (string.IsNullOrEmpty(pageData)) {
            throw new ArgumentNullException("pageData");
        }

        return pageData.JustAfter("<title>", "</title>");
    }
}
