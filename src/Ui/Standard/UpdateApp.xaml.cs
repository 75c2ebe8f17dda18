/*
 * Shows an offer to download an update, then downloads it with resume and retry support and
 * launches the installer. The constructor stores the URL and expected size and shows the offer
 * text. Install starts a worker thread that runs Download, while Skip aborts that thread and moves
 * on to another page. Download writes to "<name>.partial" in the patch folder and resumes from its
 * current length using HTTP ranges. It retries after up to five network errors and renames the
 * file when done. It then closes the window with a restart code and starts the patch, using
 * msiexec for .msp files. SetProgress runs on the UI thread and keeps a short history of samples
 * to show the transfer rate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace Com.Torbevex.Styx.Ui.Standard
{
    internal partial class UpdateApp : StyxControl
    {
        private string url;
        /// <summary>
        /// Holds the running download thread. It is null until Install runs and again after a skip.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Holds 0 when the size string is missing or does not parse. A value of 0 means the size
        /// is unknown.
        /// </summary>
        private int expectedSize;
        private string title;
        /// <summary>
        /// When this is null, skipping decides the next page itself, and a failure leads to the
        /// start page.
        /// </summary>
        private StyxControl continueControl;

        /// <summary>
        /// Used for the application's own update, titled with the app name and with no fixed page
        /// to continue to.
        /// </summary>
        internal UpdateApp(String url, string sizeString) : this(url, sizeString, Config.AppName, null)
        {
        }

        /// <summary>
        /// title names what is updated; continueControl, where given, is where a skip or a failed
        /// download goes on.
        /// </summary>
        internal UpdateApp(String url, string sizeString, string title, StyxControl continueControl)
        {
            this.url = url;
            this.title = title;
            this.continueControl = continueControl;
            // A failed parse leaves expectedSize at 0, so the download proceeds without a size
            // limit.
            Int32.TryParse(sizeString, out this.expectedSize);

            InitializeComponent();

            // Set warning message
            string message = Texts.Get("LAUNCHER_APP_UPDATE_MESSAGE_QUERY_DOWNLOAD");
            // When the size is unknown, the second format argument is empty, so no size is shown.
            this.textBlock.Text = string.Format(message, this.title, this.expectedSize == 0 ? "" : Util.PrettyBytes(this.expectedSize));
        }

        private void InstallClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Install();
        }

        protected void Install()
        {
            // Disabling the button stops a second click from starting a second download thread.
            this.installButton.IsEnabled = false;
            this.thread = new Thread(Download);
            global::Styx.Styx.RegisterThread(this.thread);
            // The URL is passed as the thread's start argument and comes back as the object
            // parameter of Download.
            this.thread.Start(this.url);
        }

        private void SkipClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.thread != null)
            {
                // Aborting raises ThreadAbortException inside Download, which then returns
                // quietly.
                this.thread.Abort();
                this.thread = null;
            }

            // The next page is chosen in order: the caller's page, then the DLC page if downloads
            // are pending, then the start page.
            if (this.continueControl != null)
            {
                AppSimple.Window.ShowGui(this.continueControl);
            }
            else if (Styx.RequiresDlcDownload)
            {
                AppSimple.Window.ShowGui(new DlcPage());
            }
            else
            {
                AppSimple.Window.ShowGui(StartGame.Instance);
            }
        }

        /// <summary>
        /// Holds (UTC time, bytes written) samples covering roughly the last five seconds. It is
        /// read and written only by SetProgress, which runs on the UI thread.
        /// </summary>
        private readonly System.Collections.Generic.LinkedList<System.Collections.Generic.KeyValuePair<DateTime, long>> progressHistory = new System.Collections.Generic.LinkedList<System.Collections.Generic.KeyValuePair<DateTime, long>>();

        private void Download(object oUrl)
        {
            // This counts every network failure over the whole download and is never reset between
            // retries. The sixth failure ends the download.
            var failCounter = 0;
            string targetPathReal = null;

            try
            {
                var uri = new Uri(oUrl as String);

                HttpWebResponse resp = null;
                try
                {
                    // Get local file name
                    var fileName = uri.Segments[uri.Segments.Length - 1];
                    // The last URL path segment becomes the local file name once cleaned. A name
                    // that is empty after cleaning stops the download before anything is written.
                    fileName = Util.GetCleanedPathComponent(fileName).Trim();
                    if (string.IsNullOrEmpty(fileName))
                        throw new Exception("Invalid patch file name");

                    targetPathReal = Path.Combine(Config.PatchFolder, fileName);

                    Directory.CreateDirectory(Config.PatchFolder);
                    // OpenOrCreate keeps any bytes left from an earlier attempt, so the download
                    // resumes after them.
                    using (var localFile = new FileStream(targetPathReal + ".partial",
                        FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        // Opened at its end rather than in append mode, so a server without ranges can truncate it.
                        localFile.Seek(0, SeekOrigin.End);
                        // An unknown size (0), as the launcher's own update has, downloads in any case.
                        if (this.expectedSize == 0 || this.expectedSize > localFile.Position)
                        {
                            byte[] buffer = new byte[12040]; // 12kb buffer

                            // Each pass of this loop makes one HTTP request. A pass ends with
                            // retry set only after a network error, and the next pass resumes from
                            // the current file length.
                            while (true)
                            {
                                var retry = false;

                                // Advanced Request
                                var req = (HttpWebRequest)WebRequest.Create(uri);

                                // The resume point is the file's current length. For example, 4000
                                // bytes on disk sends a range request starting at byte 4000.
                                var partialDownloadLength = (int)localFile.Position;
                                if (partialDownloadLength > 0)
                                    req.AddRange(partialDownloadLength);
                                req.KeepAlive = false;

                                // Get the response instance.
                                resp = (HttpWebResponse)req.GetResponse();

                                if (partialDownloadLength > 0)
                                {
                                    bool acceptRanges = (resp.GetResponseHeader("Accept-Ranges") ?? "").Trim().Equals("bytes",
                                        StringComparison.InvariantCultureIgnoreCase);

                                    // Without "Accept-Ranges: bytes" the response is treated as
                                    // the whole file, so the partial file is emptied and writing
                                    // starts from byte 0.
                                    if (!acceptRanges)
                                    {
                                        localFile.SetLength(0);
                                        partialDownloadLength = 0;
                                    }
                                }

                                var response = resp.GetResponseStream();
                                // Content-Length of a range response counts only the remaining
                                // bytes, so the end point is the resume offset plus that length.
                                // For example, 4000 + 6000 stops at 10000.
                                while(localFile.Position < (partialDownloadLength + resp.ContentLength))
                                {
                                    int bytesRead;
                                    try
                                    {
                                        // Each read is capped at the bytes still due. At position
                                        // 9000 of 10000, it reads at most 1000, so nothing past
                                        // the announced length is ever written.
                                        bytesRead = response.Read(buffer, 0,
                                            Math.Min(buffer.Length,
                                                (int)(resp.ContentLength + (partialDownloadLength - localFile.Position))));
                                        // The server closed the connection before the announced length.
                                        if (bytesRead == 0)
                                            throw new IOException("Connection closed before the end of the download");
                                    }
                                    catch (WebException webException)
                                    {
                                        Seltalia.Util.LogSystem.Logging.Warn(webException, "WebException during application update loading. Will continue in a bit.");
                                        failCounter++;
                                        // This rethrows on the sixth failure, so the outer handler
                                        // logs the error and shows the error page.
                                        if (failCounter > 5)
                                            throw;

                                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MyAction(() =>
                                            {
                                                this.textBlock.Text = Texts.Get("LAUNCHER_APP_UPDATE_LABEL_DOWNLOADING_TIMEOUT");
                                            }));
                                        if (resp != null)
                                        {
                                            // The broken response is released before the pause.
                                            // Setting it to null keeps the finally block from
                                            // disposing it a second time.
                                            resp.Dispose();
                                            resp = null;
                                        }
                                        Thread.Sleep(2000);
                                        retry = true;
                                        // Leaves the read loop with retry set, so the outer loop
                                        // sends a fresh request from the current position.
                                        break;
                                    }
                                    catch (IOException ioException)
                                    {
                                        Seltalia.Util.LogSystem.Logging.Warn(ioException, "IOException during application update loading. Will continue in a bit.");
                                        failCounter++;
                                        if (failCounter > 5)
                                            throw;

                                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MyAction(() =>
                                            {
                                                this.textBlock.Text = Texts.Get("LAUNCHER_APP_UPDATE_LABEL_DOWNLOADING_CONNECTIONLOST");
                                            }));
                                        if (resp != null)
                                        {
                                            resp.Dispose();
                                            resp = null;
                                        }
                                        Thread.Sleep(2000);
                                        retry = true;
                                        break;
                                    }

                                    localFile.Write(buffer, 0, bytesRead);
                                    
                                    long curpos = localFile.Position;

                                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                    {
                                        // Invoke is synchronous, so the captured response and
                                        // offset are still current when the UI thread reads them.
                                        SetProgress(
                                            curpos,
                                            resp.ContentLength + partialDownloadLength
                                            );
                                    }));
                                }

                                // A normal finish leaves retry false and ends the request loop.
                                if (!retry)
                                    break;
                            }
                        }
                    }

                    // Save to target file
                    try
                    {
                        Seltalia.Util.LogSystem.Logging.Debug("Renaming partial update download");
                        // An older download of the same name is deleted first, because File.Move
                        // fails if the target exists.
                        if (File.Exists(targetPathReal))
                            File.Delete(targetPathReal);
                        File.Move(targetPathReal + ".partial", targetPathReal);
                    }
                    catch (Exception e3)
                    {
                        Seltalia.Util.LogSystem.Logging.Warn(e3, "Fatal Exception when moving partial update");
                        Api.AsynchApiLog("LAUNCHER_UPDATE_DOWNLOAD_FAILED_PAR", "Exception " + e3, "Errorcounter " + failCounter);
                        throw;
                    }
                }
                finally
                {
                    // This disposes the last response whether the download succeeded, failed or
                    // was aborted.
                    if (resp != null)
                        resp.Dispose();
                }
            }
            catch (ThreadAbortException)
            {
                // swallow excetion and return
                return;
            }
            catch (Exception e)
            {
                Seltalia.Util.LogSystem.Logging.Warn(e, "Fatal Exception during application update loading.");

                Api.AsynchApiLog("LAUNCHER_APP_UPDATE_DOWNLOAD_FAILED",
                    "Exception " + e, "Errorcounter " + failCounter);

                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    // The error message leads on to the caller's page, or to the start page when
                    // there is none.
                    AppSimple.Window.ShowGui(new Message("LAUNCHER_APP_UPDATE_ERROR_PROBLEMS_MESSAGE",
                        Message.MessageType.Error, this.continueControl ?? StartGame.Instance));
                }));

                return;
            }

            // run the installer
            var ext = Path.GetExtension(targetPathReal).ToUpperInvariant();
            string executable;
            string arguments;
            bool fallbackToShellexex;

            switch (ext)
            {
                // Patch packages go to msiexec as an update. The path is quoted so that spaces in
                // it survive.
                case ".MSP":
                    executable = "msiexec";
                    arguments = "/update \"" + targetPathReal + '"';
                    fallbackToShellexex = true;
                    break;

                // Any other file, such as an executable, is started directly with no arguments.
                default:
                    executable = targetPathReal;
                    arguments = null;
                    fallbackToShellexex = false;
                    break;
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // The window is closed with a restart code before the installer starts, on the UI
                // thread. Because of this, a launch failure below is only logged and reported,
                // never shown.
                AppSimple.Window.Close(SimpleReturnCodes.Restart);

                try
                {
                    var proc = new Process();
                    proc.StartInfo.WorkingDirectory = Config.PatchFolder;
                    proc.StartInfo.FileName = executable;

                    if (arguments != null)
                        proc.StartInfo.Arguments = arguments;

                    try
                    {
                        proc.Start();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        Seltalia.Util.LogSystem.Logging.Error("Exception when starting the application update ({0}, {1}): {2}",
                            fallbackToShellexex, ex.NativeErrorCode, ex);
                        // Only when msiexec cannot be started with native error code 2 is the
                        // patch file itself started as a second attempt. Every other failure is
                        // rethrown to the outer catch.
                        if (fallbackToShellexex && ex.NativeErrorCode == 2)
                        {
                            proc = new Process();
                            proc.StartInfo.FileName = targetPathReal;
                            proc.Start();
                        }
                        else
                            throw;
                    }
                }
                catch (Exception e)
                {
                    Seltalia.Util.LogSystem.Logging.Error(e);

                    Api.AsynchApiLog("LAUNCHER_APP_LAUNCH_FAILED",
                        "Exception " + e);
                }
            }));
        }

        /// <summary>
        /// Builds the progress text and bar value from bytes done and the total size. When at least
        /// a second of history exists, it adds the average rate over that history.
        /// </summary>
        private void SetProgress(long done, long size)
        {
            var now = DateTime.UtcNow;
            // Trim
            if (progressHistory.Count < 2 || (now - progressHistory.Last.Value.Key).TotalSeconds > 1)
            {
                progressHistory.AddLast(new System.Collections.Generic.KeyValuePair<DateTime, long>(now, done));
                while ((now - progressHistory.First.Value.Key).TotalSeconds > 5)
                    progressHistory.RemoveFirst();
            }

            // Get Traffic
            var traffic = string.Empty;
            if (progressHistory.Count > 1)
            {
                // Traffic per s
                var dt = (progressHistory.Last.Value.Key - progressHistory.First.Value.Key).TotalSeconds;
                // The rate is averaged between the oldest and newest samples. For example,
                // 1,000,000 bytes at t=0 and 3,000,000 at t=4 gives 500,000 bytes per second.
                if (dt > 1) // need a measurable distance
                    traffic = ", " + Util.PrettyBytes((long)((progressHistory.Last.Value.Value - progressHistory.First.Value.Value) / dt)) + "/s";
            }

            var value = (double)done / size;
            var message = Texts.Get("LAUNCHER_APP_UPDATE_LABEL_DOWNLOADING");
            // The format receives the title, a percentage with one decimal place, and the total
            // size followed by the optional rate.
            this.textBlock.Text = string.Format(message, this.title, (100d * value).ToString("0.0"), Util.PrettyBytes(size) + traffic);
            this.progressBar.Value = value * 100d;
        }
    }
}
