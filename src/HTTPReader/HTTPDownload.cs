/*
 * Downloads one HTTP resource to a local file from the command line and returns an ErrorCode value
 * as the process exit code. Main parses the -url:, -dest: and optional -size: arguments into
 * static fields of HTTPReaderExe, rejects two URL patterns, then runs ReadThread on a background
 * thread. The worker streams the response to disk in 16384-byte reads and retries failed attempts
 * for about 30 seconds. Meanwhile Main polls the worker's byte counter every minute and gives up
 * once progress stalls. The two threads share the static counters and errorCode, and the worker
 * signals mWaitForThread when it finishes.
 */
using System;
using System.Linq;

using System.Net;
using System.IO;
using System.Threading;

namespace HTTPDownload {
    /// <summary>
    /// Main installs this process-wide through ServicePointManager before starting the worker, so
    /// it applies to the worker's request.
    /// </summary>
    public class TrustAllCertificatePolicy : ICertificatePolicy {

        public TrustAllCertificatePolicy() { } // constructor

        public bool CheckValidationResult(
            ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, // interface method
             WebRequest req, int problem)
        {
            return problem == 0; // accept only certificates without validation problems
        }
    }

    /// <summary>
    /// Its integer value becomes the process exit code, with NoError as 0 and each later member one
    /// more than the one before.
    /// </summary>
    enum ErrorCode : int
    {
        NoError = 0,
        FeatureNotImplemented,
        InvalidCommandLine,
        DownLoadReadTimeOutExpire,
        DownLoadReadRetryTimeOutExpire,
        IOException,
        DownLoadAbort,
        NotSupportedException
    };


    class Program
    {
        /// <summary>
        /// The worker signals this when it finishes, so Main's wait returns early; it is created
        /// before the thread starts because ReadThread calls Set on it.
        /// </summary>
        static AutoResetEvent mWaitForThread;
        static ErrorCode errorCode;
         
        /// <summary>
        /// Returns 0 when help is shown or fewer than two arguments are given, since neither path
        /// changes errorCode; otherwise it returns the code last stored by Main or the worker.
        /// </summary>
        static int Main(string[] args)
        {
            errorCode = ErrorCode.NoError;
          
            if (args.Length > 0 && ((args.Length == 1 && args[0].Equals("?")) || (args[0].Equals("-?") || args[0].Equals("/?"))))
                DisplayHelpInfo();
            else if (args.Length > 1)
            {
                HTTPReaderExe mHTTPReaderExe = new HTTPReaderExe();

                // Contains is tested rather than a leading match, and the prefix length is cut
                // from the start either way; without the prefix the field keeps its empty default.
                if (args[0].Contains("-url:"))
                {
                    HTTPReaderExe.mUrl = args[0].Substring(5);
                }

                if (args[1].Contains("-dest:"))
                {
                    HTTPReaderExe.mDest = args[1].Substring(6);
                }

		// extra parameter not mandatory so length can be 2 or 3
                if ((args.Length == 3) && args[2].Contains("-size:"))
                {
                    // int.Parse throws on a non-numeric value and nothing here catches it, so a
                    // bad -size: ends the process with an unhandled exception.
                    HTTPReaderExe.mTargetSize = int.Parse(args[2].Substring(6));
                }

                // URLs matching this download path are rejected before any request is made.
                if (HTTPReaderExe.mUrl.Contains("BOOKSHARE.ORG/Download/") || HTTPReaderExe.mUrl.Contains("bookshare.org/download/"))
                {
                    // bookshare file donwload is different
                    // error not applicable
                    Console.WriteLine("Bookshare specifics");
                    errorCode = ErrorCode.NotSupportedException;
                    return (int)errorCode;
                }

                // Only URLs without this host path are downloaded; the other case takes the else
                // branch and returns the NotSupportedException code.
                if ((HTTPReaderExe.mUrl.Contains("https://nlsbard.loc.gov/cgi-bin/nlsbardprod/downloadbook.cgi?") == false))
                {
                    ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
                    Thread myThread = new Thread(mHTTPReaderExe.ReadThread);
                    // a background thread lets the process end on a timeout while the read still runs
                    myThread.IsBackground = true;

                    HTTPReaderExe.lastRead = 0;
                    mWaitForThread = new AutoResetEvent(false);

                    myThread.Start();
                    bool thread_ended = false;

                    // Each pass takes a snapshot of currentRead, then waits up to 60 seconds for
                    // the worker's signal. Waiting repeats while no bytes have arrived or the
                    // count moved during the wait. For example, a snapshot of 32768 that still
                    // reads 32768 a minute later with no signal ends the loop with
                    // DownLoadReadTimeOutExpire. Because each retry resets currentRead to 0, a
                    // retrying worker keeps Main waiting.
                    do
                    {
                        HTTPReaderExe.lastRead = HTTPReaderExe.currentRead;
                        // wait for 60 seconds for the download to end
                        // in case of timeout isn't the last read bytes saying something
                        if (mWaitForThread.WaitOne(1 * 60 * 1000, false))
                        {
                            // thread has ended
                            thread_ended = true;
                        }
                    } while ((!thread_ended && (HTTPReaderExe.currentRead == 0 || HTTPReaderExe.lastRead != HTTPReaderExe.currentRead)));

                    if (thread_ended == false)
                        errorCode = ErrorCode.DownLoadReadTimeOutExpire;

                    mWaitForThread.Close();
                        
                }
                else
                {
                    errorCode = ErrorCode.NotSupportedException;
                }
            }
            return (int)errorCode;
        }
        
        /// <summary>
        /// Prints usage text only; Main then returns NoError.
        /// </summary>
        static void DisplayHelpInfo()
        {

            Console.WriteLine("Possible parameters are:");
            Console.WriteLine("  -url:\"value\" ...where value is the full url file source like \"http://files.example/pdtb2publickeys/nisocodecsamples.zip\"");
            Console.WriteLine("         -url:\"value\" parameter is mandatory");
            Console.WriteLine("  -dest:\"value\" ...where value is the full destination file path and name like \"\'\'SD Card\'\'nisocodecsamples.zip\"");
            Console.WriteLine("         -dest:\"value\" parameter is mandatory");
            Console.WriteLine("  -size:value ...where value is the size of the file to download");
            Console.WriteLine("         -size:value parameter is optional");
            Console.WriteLine("return possible vlues are");
            Console.WriteLine(" -Done  if the donwload succeeded.");
            Console.WriteLine(" -Abort  if the donwload abort more than 5 times within 30 seconds.");
            Console.WriteLine("Otherwise the program will still try until the end of the donwload.");
            return;
        }

        /// <summary>
        /// Settings and progress counters are static so Main can set them before the thread starts
        /// and read them while it runs.
        /// </summary>
        class HTTPReaderExe
        {
            public static String mUrl = "";
            public static String mDest = "";

            public static int mTargetSize = 0;

            /// <summary>
            /// Counts bytes received in the current attempt. The worker updates it, Main polls it,
            /// and it is reset to 0 when each attempt begins.
            /// </summary>
            public static long currentRead = 0;
            public static long lastRead = 0;

            public HTTPReaderExe()
            {

            }

            /// <summary>
            /// Loops over download attempts until one completes, one fails with an I/O,
            /// not-supported or web error, or the retry window runs out; it then signals
            /// mWaitForThread. Any other exception counts as a retryable failure.
            /// </summary>
            public void ReadThread()
            {
                Boolean bDone = false;
                byte[] buffer = new byte[16384];
                int iBufferSize = 16384;
                // Holds the bytes written to mDest across all attempts, used to skip data already
                // saved when a later attempt restarts from the first byte.
                long lTotalBytes = 0;

                long lTimeStart = DateTime.Now.Ticks;
                long lTimeLastFailure = 0;

                BinaryWriter writer = null;

                while (!bDone)
                {
                    TimeSpan elapsed = new TimeSpan(0);

                    // elapsed runs from the first failure to the most recent one and stays zero
                    // until a failure occurs, so the first attempt always runs.
                    if (lTimeLastFailure > 0)
                    {
                        long lElapsed = lTimeLastFailure - lTimeStart;
                        elapsed = new TimeSpan(lElapsed);
                    }

                    if (lTimeLastFailure == 0 || elapsed.TotalSeconds < 30)
                    {
                        HttpWebResponse resp = null;
                        try
                        {

                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mUrl);
                            request.UserAgent = @"Mozilla/4.0 (compatible; MSIE 6.0; Windows CE)";
                            request.Method = "GET";
                            // This bounds the wait for GetResponse at 10 seconds, while the stream
                            // read timeout below bounds each read at 1 second when the stream
                            // supports it.
                            request.Timeout = 10 * 1000;

                            resp = (HttpWebResponse)request.GetResponse();

                            Stream s = resp.GetResponseStream();

                            BinaryReader r = new BinaryReader(s);

                            if (r.BaseStream.CanTimeout)
                                r.BaseStream.ReadTimeout = 1000;

                            // A later attempt appends to the partial file, but the first attempt,
                            // or any attempt before bytes were written, creates or truncates
                            // mDest.
                            if (File.Exists(mDest) && lTotalBytes > 0)
                            {
                                writer = new BinaryWriter(File.Open(mDest, FileMode.Append));
                            }
                            else
                            {
                                writer = new BinaryWriter(File.Open(mDest, FileMode.Create));
                            }

                            currentRead = 0;
                            lastRead = 0;

                            // ReadBytes returns up to 16384 bytes and an empty array at end of
                            // stream, which ends the loop.
                            buffer = r.ReadBytes(iBufferSize);

                            while (buffer.Length > 0)
                            {
                                currentRead += buffer.Length;
                                // Each attempt restarts from the first byte, so a buffer is
                                // written only once this attempt's running count passes the total
                                // already written; the whole buffer is then appended and added to
                                // that total.
                                if (currentRead > lTotalBytes)
                                {
                                    writer.Write(buffer, 0, buffer.Length);
                                    lTotalBytes += buffer.Length;
                                }

                                buffer = r.ReadBytes(iBufferSize);
                            }

                            bDone = true;

                            r.Close();
                            writer.Close();
                        }
                        catch (System.IO.IOException)
                        {
                            bDone = true;
                            Program.errorCode = ErrorCode.IOException;
                        }
                        catch (NotSupportedException)
                        {
                            bDone = true;
                            Program.errorCode = ErrorCode.NotSupportedException;
                        }
                        catch (WebException)
                        {
                            bDone = true;
                            Program.errorCode = ErrorCode.NotSupportedException;
                        }
                        catch (Exception)
                        {
                            // Pauses 5 seconds, then records the failure time, and the first
                            // failure moves lTimeStart to that moment so the 30-second window
                            // counts from it. For example, failures at 0, 15 and 31 seconds after
                            // the first allow two more attempts, and then the else branch below
                            // ends the download.
                            Thread.Sleep(5 * 1000);
                            if (writer != null)
                                writer.Close();

                            if (lTimeLastFailure == 0)
                            {
                                lTimeStart = DateTime.Now.Ticks;

                            }

                            lTimeLastFailure = DateTime.Now.Ticks;
                        }
                        finally
                        {
                            // closes the response, its stream and the file on every path
                            if (resp != null)
                                resp.Close();
                            if (writer != null)
                                writer.Close();
                        }
                    }
                    else
                    {
                        // download aborted shall we remove the in progress file to avoid wrong behavior fo the data transfer
                        // in case of new attempt
                        if (File.Exists(mDest))
                            File.Delete(mDest);

                        // Reached once the last failure is 30 or more seconds after the first; the
                        // partial file is deleted so a new run starts from an empty destination.
                        bDone = true;
                        Program.errorCode = ErrorCode.DownLoadReadRetryTimeOutExpire;
                    }

                    // set the state of this autoreset to release the application and allow it to end
                    if (bDone)
                        mWaitForThread.Set();
                }
            }
        }
    }
}
