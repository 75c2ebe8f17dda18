/*
 * Downloads missing DLC files on a background thread while the UI thread shows progress, then
 * moves on to the next page. The constructor starts the worker. For each DLC, the worker streams
 * the file into a ".partial" file, checks its size and MD5, and renames it to the final path.
 * Progress updates and page changes are sent to the UI thread through synchronous
 * Dispatcher.Invoke calls. Any failure stops the whole batch, logs it, and shows an error message
 * that leads on to the start page. Files that were completed before the failure stay in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using Seltalia.Util.LogSystem;

namespace Com.Torbevex.Styx.Ui.Standard
{
    /// <summary>
    /// Downloads into the DLC folder each verified DLC that has a url and no file there, then goes
    /// on to the start page.
    /// </summary>
    internal partial class DlcPage : StyxControl
    {
        internal DlcPage()
        {
            InitializeComponent();
            // The work runs off the UI thread so the window stays responsive. Registering the
            // thread before starting it lets the application track it.
            var thread = new Thread(Download);
            global::Styx.Styx.RegisterThread(thread);
            thread.Start();
        }

        private void Download()
        {
            try
            {
                // The folder must exist before the first FileStream below creates a ".partial"
                // file in it.
                Directory.CreateDirectory(Config.DlcFolder);
                // ToList runs the filter once, before any download starts, so files written during
                // the loop do not change which entries are taken.
                foreach (var dlc in Styx.verifiedDlc.Where(d => d.Url != null && !File.Exists(Styx.DlcPath(d.Name))).ToList())
                {
                    string target = Styx.DlcPath(dlc.Name);
                    // Data goes to a side file first, so a DLC path only ever appears once its
                    // file is complete and has passed the checks. FileMode.Create throws away any
                    // leftover partial file from an earlier run.
                    string partial = target + ".partial";
                    string label = dlc.Title ?? dlc.Name;
                    var req = (HttpWebRequest)WebRequest.Create(dlc.Url);
                    req.KeepAlive = false;
                    using (var resp = req.GetResponse())
                    using (var response = resp.GetResponseStream())
                    using (var localFile = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // A positive Size from the DLC list takes precedence over the server's
                        // Content-Length, which is -1 when the server does not send one.
                        long size = dlc.Size > 0 ? dlc.Size : resp.ContentLength;
                        byte[] buffer = new byte[12040];
                        int bytesRead;
                        while ((bytesRead = response.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            localFile.Write(buffer, 0, bytesRead);
                            long done = localFile.Position;
                            // Invoke blocks until the UI thread has applied the update. "done" is
                            // copied before the call so the lambda sees this chunk's position. For
                            // example, 2500 of 10000 bytes shows 25 on the bar. An unknown size
                            // shows 0.
                            Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)(() => {
                                textBlock.Text = label;
                                progressBar.Value = size > 0 ? 100d * done / size : 0;
                            }));
                        }
                    }
                    // A negative Size skips the length check. A Size of 0 requires an empty file.
                    if (dlc.Size >= 0 && new FileInfo(partial).Length != dlc.Size)
                    {
                        throw new InvalidDataException("Size of " + dlc.Name + " differs");
                    }
                    // The MD5 check is skipped when no hash is listed. The hex strings are
                    // compared without regard to case.
                    if (!string.IsNullOrEmpty(dlc.Md5))
                    {
                        using (var file = File.OpenRead(partial))
                        {
                            if (!string.Equals(Util.Md5(file), dlc.Md5, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException("MD5 of " + dlc.Name + " differs");
                            }
                        }
                    }
                    // The rename happens only after both checks pass. A failed check throws before
                    // this point and leaves the ".partial" file behind.
                    File.Move(partial, target);
                }
            }
            catch (ThreadAbortException)
            {
                // An aborted thread leaves without logging and without changing the page.
                return;
            }
            catch (Exception e)
            {
                // The failure is logged locally and also reported to the API in the background.
                Logging.Warn(e, "DLC download failed");
                Api.AsynchApiLog("DLC_DOWNLOAD_FAILED", "Exception " + e);
                Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)(() => {
                    AppSimple.Window.ShowGui(new Message("LAUNCHER_DLC_ERROR_DOWNLOAD_MESSAGE", Message.MessageType.Error, StartGame.Instance));
                }));
                return;
            }
            // Reached only when every selected DLC has downloaded, or when none needed
            // downloading.
            Dispatcher.Invoke(DispatcherPriority.Normal, (MyAction)(() => AppSimple.Window.ShowGui(StartGame.Instance)));
        }
    }
}
