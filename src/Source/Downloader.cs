/*
 * Downloads a URL to a file over HTTP in up to five attempts. When bytes are already on disk, a
 * Range request resumes from them, and progress is reported through two events. During each
 * attempt a timer ticks every 50 ms, reads the file position, raises DownloadedSizeChange when the
 * position has moved, and counts idle ticks. After more than 300 idle ticks it flags a stall and
 * closes the stream (async) or the file (sync), which makes the running copy throw. An HTTP 416
 * answer deletes the partial file so that the next attempt starts from zero. Both methods either
 * return true or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.IO;
using System.Timers;

namespace ZenroTro.InsManager.Source
{
    class Downloader
    {
        /// <summary>
        /// Attempts per call, counting the first: the loops run with counter 0 through 4 and then
        /// throw.
        /// </summary>
        const int MAX_RETRY_COUNT = 5;

        /// <summary>
        /// At TIMER_INTERVAL of 50 ms, more than 300 idle ticks means just over 15 seconds without
        /// the file growing.
        /// </summary>
        const int TIMER_MAX_TIMEOUT = 300;
        const int TIMER_INTERVAL = 50;

        /// <summary>
        /// Both values count the whole file, including bytes kept from an earlier attempt.
        /// </summary>
        public delegate void DownloadedSizeChangeEventHandler(long current, long maxsize);
        /// <summary>
        /// Receives maxsize, the expected total length, not a count of bytes written in this
        /// attempt.
        /// </summary>
        public delegate void DownloadCompleteEventHandler(long size);

        public event DownloadedSizeChangeEventHandler DownloadedSizeChange;
        public event DownloadCompleteEventHandler DownloadComplete;

        /// <summary>
        /// Returns true only after a finished copy. Running out of attempts, a stall on the last
        /// attempt, the caller's cancellation or a non-HTTP network error all end in an exception.
        /// </summary>
        public async Task<bool> DownloadFileAsync(string url, string filePath, CancellationToken token = default(CancellationToken))
        {
            LogWriter.WriteLine(LogType.Debug, "Call Downloader.DownloadFileAsync()");

            // current and before are shared with the timer handler through the closure and survive
            // across attempts.
            int counter = 0;
            long current = 0;
            long before = 0;
            long maxsize = 0;

            bool timeout = false;

            // A file left at the path by an earlier call is removed, so only retries inside this
            // call resume.
            if (File.Exists(filePath))
            {
                LogWriter.WriteLine(LogType.Debug, "Delete : {0} ...", filePath);
                File.Delete(filePath);
            }

            do
            {
                if (counter > 0)
                {
                    LogWriter.WriteLine(LogType.Infomation, "Download Retry {0} : {1}", counter, url);
                }

                var timer = new System.Timers.Timer();
                timer.Interval = TIMER_INTERVAL;
                Thread th = null;
                int timeoutcount = 0;
                // Reset so that a stall in the previous attempt does not count against this one.
                timeout = false;
                try
                {
                    // OpenOrCreate keeps the existing bytes, which is what lets a retry resume.
                    using (var fs = new FileStream(filePath, FileMode.OpenOrCreate))
                    {
                        var request = (HttpWebRequest)HttpWebRequest.Create(url);
                        request.Proxy = WebRequest.DefaultWebProxy;
                        // Limits one blocked read or write on the response stream to 10 seconds.
                        // This is separate from the 15-second stall watch.
                        request.ReadWriteTimeout = 10000;

                        if (fs.Length != 0)
                        {
                            // Asks only for the missing tail: a 1,000-byte partial file sends
                            // "Range: bytes=1000-".
                            request.AddRange(fs.Length);
                        }

                        // HTTP error statuses, including 416 when the range starts at or past the
                        // end of the server's file, throw WebException here.
                        var response = request.GetResponse();

                        using (var stream = response.GetResponseStream())
                        {
                            // Appends after the bytes already on disk, so the new data follows the
                            // partial file. A server that ignores the range sends the whole file,
                            // which then replaces the partial data.
                            if (((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
                            {
                                fs.SetLength(0);
                            }
                            // Writes go to the end, which after SetLength(0) is offset 0.
                            fs.Seek(0, SeekOrigin.End);
                            // ContentLength counts only this response's body. With 1,000 bytes on
                            // disk and a 4,000-byte partial body, maxsize is 5,000; a response
                            // without a length header gives ContentLength -1.
                            maxsize = fs.Length + response.ContentLength;

                            // The caller's token cancels the copy as a stall does.
                            CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(token);

                            th = new Thread(new ThreadStart(() =>
                            {
                                timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                                {
                                    current = fs.Position;

                                    // Any growth resets the idle count. For example, a position of
                                    // 2,048 after 1,024 raises DownloadedSizeChange(2048,
                                    // maxsize).
                                    if (current != before)
                                    {
                                        timeoutcount = 0;
                                        DownloadedSizeChange?.Invoke(current, maxsize);
                                        before = current;
                                    }
                                    else if (++timeoutcount > TIMER_MAX_TIMEOUT && !timeout)
                                    {
                                        // The flag stops a second cancel on later ticks and tells
                                        // the catch blocks that the failure was a stall.
                                        timeout = true;
                                        cancel.Cancel(true);
                                        // Closing the stream breaks the pending copy, so it throws
                                        // instead of waiting for more data.
                                        stream.Close();
                                        LogWriter.WriteLine(LogType.Debug, "Cancel request : {0}", url);
                                    }
                                };
                            }));

                            th.Start();

                            timer.Start();
                            // The linked token ends the copy for either the caller's cancellation
                            // or the stall handler's Cancel.
                            await stream.CopyToAsync(fs, 4096, cancel.Token);
                            timer.Stop();

                            fs.Flush();

                            DownloadComplete?.Invoke(maxsize);
                            return true;
                        }
                    }
                }
                catch (WebException we)
                {
                    LogWriter.WriteLine(LogType.Error, we.Message);
                    LogWriter.WriteLine(LogType.Error, Enum.GetName(typeof(WebExceptionStatus), we.Status));

                    // Only HTTP protocol errors are retried. Errors such as name resolution or
                    // connection failures leave the method at once.
                    if (we.Status != WebExceptionStatus.ProtocolError)
                    {
                        throw we;
                    }
                    else
                    {
                        // 416 (range not satisfiable) means the kept bytes do not fit the server's
                        // file. Deleting them makes the next attempt request the whole file.
                        if (we.Message.Contains("416"))
                        {
                            if (File.Exists(filePath))
                                File.Delete(filePath);
                        }
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // Only logged; the loop goes on to the next attempt, or ends with
                    // "Disconnected from server" after the fifth.
                    LogWriter.WriteLine(LogType.Debug, e.ToString());
                }
                catch (Exception e)
                {
                    // A stall on the last attempt, or the caller's cancel, ends the retries.
                    if ((timeout && counter >= Downloader.MAX_RETRY_COUNT - 1) || token.IsCancellationRequested)
                    {
                        throw new Exception(string.Format("Download time out : {0}", url));
                    }

                    LogWriter.WriteLine(LogType.Error, e.Message);
                    LogWriter.WriteLine(LogType.Debug, e.ToString());
                }
                finally
                {
                    // The timer and the thread belong to this attempt and are released whatever
                    // the outcome.
                    if (timer != null) timer.Dispose();
                    if (th != null) th.Abort();
                }

                counter++;
                th = null;
            } while (counter < Downloader.MAX_RETRY_COUNT);

            throw new Exception(string.Format("Disconnected from server : {0}", url));
        }

        private static Action<string, CancellationToken> Callback { get; set; }

        /// <summary>
        /// Blocking counterpart that takes no cancellation token and sets no ReadWriteTimeout. It
        /// keeps any file already at the path, so it can resume a file left by an earlier call.
        /// Like the async method, it returns true or throws.
        /// </summary>
        public bool DownloadFile(string url, string filePath)
        {
            int counter = 0;
            long current = 0;
            long before = 0;
            long maxsize = 0;
            bool timeout = false;

            LogWriter.WriteLine("Download start : {0} ...", url);

            do
            {
                // The idle count is per attempt, but the timeout flag declared above is not reset
                // between attempts.
                int timeoutcount = 0;
                if (counter > 0)
                {
                    LogWriter.WriteLine(LogType.Infomation, "Download Retry {0} : {1}", counter, url);
                }

                var timer = new System.Timers.Timer();
                timer.Interval = TIMER_INTERVAL;

                try
                {
                    using (var fs = new FileStream(filePath, FileMode.OpenOrCreate))
                    {
                        var request = (HttpWebRequest)HttpWebRequest.Create(url);

                        if (fs.Length != 0)
                        {
                            request.AddRange(fs.Length);
                        }

                        var response = request.GetResponse();

                        using (var stream = response.GetResponseStream())
                        {
                            if (((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
                            {
                                fs.SetLength(0);
                            }
                            fs.Seek(0, SeekOrigin.End);
                            maxsize = fs.Length + response.ContentLength;

                            // On a stall this handler closes the file itself, so CopyTo fails on
                            // its next write.
                            timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                            {
                                current = fs.Position;

                                if (current != before)
                                {
                                    timeoutcount = 0;
                                    if (DownloadedSizeChange != null)
                                    {
                                        DownloadedSizeChange(current, maxsize);
                                    }
                                    before = current;
                                }
                                else if (++timeoutcount > TIMER_MAX_TIMEOUT)
                                {
                                    timeout = true;
                                    fs.Close();
                                }
                            };

                            timer.Start();
                            stream.CopyTo(fs);
                            timer.Stop();

                            fs.Flush();

                            if (DownloadComplete != null)
                            {
                                DownloadComplete(maxsize);
                            }
                            return true;
                        }
                    }
                }
                catch (WebException e)
                {
                    LogWriter.WriteLine(LogType.Error, e.Message);
                    LogWriter.WriteLine(LogType.Error, Enum.GetName(typeof(WebExceptionStatus), e.Status));

                    // Every WebException is logged and retried here; a 416 drops the partial file
                    // first.
                    if (e.Message.Contains("416"))
                    {
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    // A stall ends the whole download at once, without further attempts.
                    if (timeout)
                    {
                        throw new Exception(string.Format("Download time out : {0}", url));
                    }

                    LogWriter.WriteLine(LogType.Error, e.Message);
                    LogWriter.WriteLine(LogType.Debug, e.ToString());
                }
                finally
                {
                    timer.Dispose();
                }

                counter++;
            } while (counter < MAX_RETRY_COUNT);

            // Reached after five attempts without a finished copy.
            throw new Exception(string.Format("Disconnected from server : {0}", url));
        }
    }
}
