/*
 * Wraps one download so it can run as a thread entry point. Callers set DownloadUrl, subscribe to
 * CompleteCallback and optionally ProgressCallback, then hand Download to a ThreadStart. Download
 * blocks on WebDownload.Download and calls the completion handlers on that same thread.
 */
using System;

namespace ArxAddInWiz.WebDownload
{
	public class DownloadThread
	{
		public String _downloadUrl = "";

		private DownloadCompleteHandler	 completeCallback;

		public event DownloadCompleteHandler CompleteCallback
		{
			// Synchronized accessors lock on this instance, so subscribing from another thread
			// while Download runs does not corrupt the delegate.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				completeCallback += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				completeCallback -= value;
			}
		}
		
		private DownloadProgressHandler  progressCallback;

		public event DownloadProgressHandler ProgressCallback
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				progressCallback += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				progressCallback -= value;
			}
		}

		public String DownloadUrl
		{
			get 
			{
				return _downloadUrl;
			}
			set
			{
				_downloadUrl = value;
			}
		}

		/// <summary>
		/// With no completion handler or an empty URL, nothing is fetched and no handler is called.
		/// A null progress handler is passed on as is.
		/// </summary>
		public void Download()
		{
			// download the requested file as a byte stream
			if( completeCallback != null && DownloadUrl != "")
			{
				// download the file
				ArxAddInWiz.WebDownload.WebDownload dl = new ArxAddInWiz.WebDownload.WebDownload();

				// The result goes to the handlers unchecked, so they must cope with whatever
				// WebDownload returns.
				byte[] downloadedData = dl.Download( DownloadUrl, progressCallback);

				// call the complete handler
				completeCallback( downloadedData);
			}			
		}
	}
}
