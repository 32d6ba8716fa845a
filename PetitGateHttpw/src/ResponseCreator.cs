/*
 * Builds the HTTP replies for the listener: JSON error messages, WAV downloads, and static files
 * with optional byte ranges. MakeMessage is the one writer for error replies, and the MakeNNN
 * helpers only fix its status and text. Each of the three content methods checks the extension
 * against config.MimeTypes, containment under a root with IsInsideDirectory, and existence. It
 * then folds the Range header into one inclusive span and copies that span in buffers of at most
 * SplitMax1, or of 64 KiB when chunked. MakeWaveBodyBase first polls with WaitFileCreation for
 * about 30 seconds until the WAV file exists, and answers 408 if it never appears.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PetitGateHttpw
{
    class ResponseCreator
    {
        /// <summary>
        /// These are the same Range separators and item pattern as AppContextProcess uses; the
        /// three content methods here share them.
        /// </summary>
        private static string[] rangeSplit1 = new string[] { "bytes=", ",", " " };
        private static string[] rangeSplit2 = new string[] { "-" };
        /// <summary>
        /// With at most 18 digits a side, long.Parse on a matched item always fits in a long.
        /// </summary>
        private static Regex rangeItem = new Regex(@"^[0-9]{0,18}-[0-9]{0,18}$");

        /// <summary>
        /// 2 MiB is the largest buffer for non-chunked file copies and for WAV streaming.
        /// </summary>
        private static long SplitMax1 = 2 * 1024 * 1024;
        /// <summary>
        /// 4 MiB is the span sent for an open-ended range item such as bytes=100-.
        /// </summary>
        private static long RangeSplitSize = SplitMax1 * 2;

        /// <summary>
        /// Every error reply goes through here as a JSON object whose message text is escaped
        /// as a JSON string. A failure while writing is only logged, and the response may then
        /// be left open.
        /// </summary>
        public static void MakeMessage(int status, string message, ref HttpListenerContext context)
        {
            try
            {
                UTF8Encoding enc = new UTF8Encoding();
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";

                // Braces are doubled to print literal ones; for 501 the body is {"message" : "not
                // implemented" }.
                var buffer = enc.GetBytes(string.Format(@"{{""message"" : ""{0}"" }}", System.Web.HttpUtility.JavaScriptStringEncode(message)));

                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("=={0} {1} Exception MakeMessage(): {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
            }
            return;
        }
        public static void Make401UnauthorizedMessage(ref HttpListenerContext context)
        {
            MakeMessage(401, @"Unauthorized", ref context);
        }
        /// <summary>
        /// The 403 and 404 texts embed RawUrl, which MakeMessage escapes as a JSON string.
        /// </summary>
        public static void Make403ForbiddenMessage(ref HttpListenerContext context)
        {
            MakeMessage(403, string.Format(@"{0} was Forbidden", context.Request.RawUrl), ref context);
        }
        public static void Make404NotFoundMessage(ref HttpListenerContext context)
        {
            MakeMessage(404, string.Format(@"content {0} not found.", context.Request.RawUrl), ref context);
        }
        /// <summary>
        /// This overload names a numeric cid in the text instead of the request URL.
        /// </summary>
        public static void Make404NotFoundMessage(int cid, ref HttpListenerContext context)
        {
            MakeMessage(404, string.Format(@"cid {0} not found.", cid), ref context);
        }
        public static void Make408TimeOutMessage(ref HttpListenerContext context)
        {
            MakeMessage(408, @"sorry. Request was timed out", ref context);
        }
        public static void Make500AnErrOccurredMessage(ref HttpListenerContext context)
        {
            MakeMessage(500, @"sorry. An error occurred.", ref context);
        }
        /// <summary>
        /// mes is appended after the fixed text; StoreContextProcess passes exception messages
        /// through here.
        /// </summary>
        public static void Make500AnErrOccurredMessage(string mes, ref HttpListenerContext context)
        {
            MakeMessage(500, string.Format(@"sorry. An error occurred. {0}", mes), ref context);
        }
        public static void Make501NotImplementMessage(ref HttpListenerContext context)
        {
            MakeMessage(501, @"not implemented", ref context);
        }

        /// <summary>
        /// Sends the WAV as a download named attachFilename, which is placed between quotes as
        /// given.
        /// </summary>
        public static void MakeWaveBody(string filepath, string attachFilename, double wavtime, ref HttpListenerContext context)
        {
            MakeWaveBodyBase(filepath, string.Format(@"attachment;filename=""{0}""", attachFilename), wavtime, ref context);
        }

        /// <summary>
        /// Sends the same download, named after cid: cid 12 gives filename="12.wav".
        /// </summary>
        public static void MakeWaveBody(string filepath, int cid, double wavtime, ref HttpListenerContext context)
        {
            MakeWaveBodyBase(filepath, string.Format(@"attachment;filename=""{0}.wav""", cid), wavtime, ref context);
        }

        /// <summary>
        /// Waits for filepath to exist, then sends it whole with 200 and a fixed Content-Length.
        /// Range headers are not read, and Accept-Ranges none advertises that.
        /// </summary>
        private static void MakeWaveBodyBase(string filepath, string attach, double wavtime, ref HttpListenerContext context)
        {
            if (WaitFileCreation(filepath))
            {
                FileInfo cfi = new FileInfo(filepath);

                // All headers, the status and the length are set before the first body write,
                // because HttpListenerResponse sends them with the first bytes.
                context.Response.Headers.Add("Accept-Ranges", @"none");
                context.Response.Headers.Add("Cache-Control", "private, max-age=60");
                // wavtime goes out in a custom header as its default ToString text.
                context.Response.Headers.Add("X-Seikaservercompact-Wavtime", wavtime.ToString());
                context.Response.Headers.Add("Content-Disposition", attach);

                context.Response.StatusCode = 200;
                context.Response.ContentType = "audio/wav";
                // The length is read after the wait, so it is the file size at that moment.
                context.Response.ContentLength64 = cfi.Length;
                context.Response.SendChunked = false;
                context.Response.KeepAlive = false;

                using (FileStream fs = cfi.OpenRead())
                {
                    try
                    {
                        // The buffer is the smaller of the file length and 2 MiB, so a 500 KiB
                        // file is sent in one read.
                        byte[] buf = new byte[(SplitMax1 > cfi.Length) ? cfi.Length : SplitMax1];
                        int len = 0;

                        // The loop copies until Read returns 0, so unlike the content methods it
                        // needs no precomputed byte count.
                        while ((len = fs.Read(buf, 0, buf.Length)) != 0)
                        {
                            context.Response.OutputStream.Write(buf, 0, len);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("=={0} {1} Exception MakeWaveBody():  {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
                    }
                    fs.Close();
                }
                context.Response.Close();
            }
            else
            {
                // The file did not appear within the wait, so the reply is 408.
                Make408TimeOutMessage(ref context);
            }
            return;
        }

        /// <summary>
        /// Serves contentName from config.DocRootDirectory with the same checks and range handling
        /// as AppContextProcess.ProcessApp. Here, though, an empty file is answered before the file
        /// is opened, and an open failure is answered 503 directly.
        /// </summary>
        public static void MakeAppContentBody(string contentName, ref Config config, ref HttpListenerContext context)
        {
            // contentName is relative to the root; GetFullPath resolves .. before the containment
            // test.
            string path = Path.GetFullPath(config.DocRootDirectory + @"\" + contentName);
            if (config.MimeTypes.ContainsKey(Path.GetExtension(contentName)))
            {
                if (!IsInsideDirectory(path, config.DocRootDirectory))
                {
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    return;
                }
                if (!File.Exists(path))
                {
                    ResponseCreator.Make404NotFoundMessage(ref context);
                    return;
                }
            }
            else
            {
                MakeMessage(403, string.Format(@"content {0} not allowed.", context.Request.RawUrl), ref context);
                return;
            }
            FileInfo fileInfo = new FileInfo(path);
            FileStream fileStream = null;

            context.Response.ContentType = config.MimeTypes[Path.GetExtension(contentName)];

            // An empty file gets 200 with no body and is never opened; any Range header is ignored
            // for it.
            if (fileInfo.Length == 0)
            {
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.OutputStream.Flush();
                context.Response.Close();
                return;
            }

            try
            {
                // FileShare.Read lets concurrent requests read the same file; a file that cannot be
                // opened, such as one held for writing, gets a 503.
                fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                // The 503 names contentName rather than the raw URL.
                MakeMessage(503, string.Format(@"content {0} is not readable", contentName), ref context);
                return;
            }

            // レンジf_from ～ f_to の計算、Response へのヘッダー書き込み
            bool mode_Range = false;
            // Both ends start outside any valid span, so the first item that applies sets them;
            // with none, f_to stays below f_from.
            long f_from = fileInfo.Length + 1;
            long f_to = -1;

            if (((context.Request.Headers.Get("Range")) ?? "") != "")
            {
                // Range replies are chunked, so the ContentLength64 branch below is skipped and
                // only Content-Range carries the span.
                context.Response.SendChunked = true;
                context.Response.KeepAlive = false;
                // Items are split on the bytes= prefix, commas and spaces; bytes=0-99, -50 yields
                // 0-99 and -50.
                foreach (string v in (context.Request.Headers.Get("Range")).Split(rangeSplit1, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!rangeItem.IsMatch(v)) { continue; }
                    string[] range_part = new string[] { "", "" };
                    int i = 0;
                    // range_part has two slots; rangeItem has already skipped any item that is not
                    // digits, one dash and digits, so the index stays inside and Parse cannot throw.
                    foreach (string w in v.Split(rangeSplit2, StringSplitOptions.None))
                    {
                        range_part[i] = w;
                        i++;
                    }
                    // Open-ended "N-": f_from takes the smallest start seen, and f_to is reset to
                    // f_from + 4 MiB - 1, capped at the last byte. A 10 MiB file with bytes=0-
                    // sends 0-4194303.
                    if (range_part[0] != "" && range_part[1] == "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        f_to = f_from + (RangeSplitSize - 1);
                        if (f_to > (fileInfo.Length - 1))
                        {
                            f_to = fileInfo.Length - 1;
                        }
                    }
                    // Closed "A-B": the end is capped at the last byte and the span widens to
                    // cover it, so bytes=0-99,200-299 becomes the single span 0-299.
                    if (range_part[0] != "" && range_part[1] != "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        long value_1 = Math.Min(long.Parse(range_part[1]), fileInfo.Length - 1);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                    // Suffix "-N" means the last N bytes, floored at 0; a 1000-byte file with -100
                    // sends 900-999.
                    if (range_part[0] == "" && range_part[1] != "")
                    {
                        long value_0 = Math.Max(0, fileInfo.Length - long.Parse(range_part[1]));
                        long value_1 = fileInfo.Length - 1;
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                }
                // No usable item, or a start past the end, sends the whole file, still as 206. A
                // 1000-byte file with bytes=2000- keeps f_from at 1001 and f_to at 999, so 0-999
                // goes out.
                if (f_to < f_from)
                {
                    f_from = 0;
                    f_to = fileInfo.Length - 1;
                }
                // The length is inclusive: 900-999 gives 100.
                long len0 = 1 + (f_to) - (f_from);

                context.Response.StatusCode = 206;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
                // For the suffix example the header reads bytes 900-999/1000.
                context.Response.AddHeader("Content-Range", string.Format(@"bytes {0}-{1}/{2}", f_from, f_to, fileInfo.Length));
                context.Response.AddHeader("Accept-Ranges", @"bytes");
                mode_Range = true;
            }
            else
            {
                // With no Range header, the whole file goes out with 200 and a Content-Length
                // taken from the file size.
                context.Response.SendChunked = false;
                context.Response.KeepAlive = false;
                f_from = 0;
                f_to = fileInfo.Length - 1;
                long len0 = fileInfo.Length;
                context.Response.StatusCode = 200;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
            }
            // 出力の計算、分割送信
            long writeSize = SplitMax1 > (f_to - f_from + 1) ? (f_to - f_from + 1) : SplitMax1;
            // Chunked range replies use 64 KiB buffers with a flush after each write; whole-file
            // replies use the smaller of the length and 2 MiB.
            if (context.Response.SendChunked)
            {
                writeSize = 64 * 1024;
            }
            byte[] buf = new byte[writeSize];
            // FullBuffers counts the full buffers that come before the final partial read, and
            // RestLength is the rest. For f_from 0, f_to 99 and a 64 KiB buffer: FullBuffers = 99 /
            // 65536 = 0 and RestLength = 99 - 0 + 1 = 100.
            long FullBuffers = (f_to - f_from) / writeSize;
            // The +1 turns the inclusive difference back into a byte count. When the span is an
            // exact multiple of writeSize, one buffer is carried by RestLength and never by the
            // loop.
            int RestLength = (int)(((f_to - f_from) - (FullBuffers * writeSize)) + 1);
            try
            {
                int out_len = 0;
                long out_total = 0;
                if (mode_Range)
                {
                    // Only range replies seek; a whole-file reply reads from 0 on the freshly
                    // opened stream.
                    fileStream.Seek(f_from, SeekOrigin.Begin);
                }

                for (int i = 0; i < FullBuffers; i++)
                {
                    out_len = fileStream.Read(buf, 0, buf.Length);
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
                // The final read is limited to RestLength, so nothing past f_to goes out.
                out_len = fileStream.Read(buf, 0, RestLength);
                if(out_len != 0)
                {
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure mid-copy is logged and execution falls through, so the response and
                // the file are still closed.
                System.Console.WriteLine("=={0} {1} Exception MakeAppContentBody():  {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
            }

            // Here the response is closed before the file stream, the reverse of the order in
            // AppContextProcess.
            context.Response.Close();
            if (fileStream != null) { fileStream.Close(); }

            return;

        }

        /// <summary>
        /// Follows the same flow as MakeAppContentBody, but resolves the file under
        /// config.WebuiRootDirectory and checks it against that root.
        /// </summary>
        public static void MakeWebContentBody(string contentName, ref Config config, ref HttpListenerContext context)
        {
            string path = Path.GetFullPath(config.WebuiRootDirectory + @"\" + contentName);
            if (config.MimeTypes.ContainsKey(Path.GetExtension(contentName)))
            {
                if (!IsInsideDirectory(path, config.WebuiRootDirectory))
                {
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    return;
                }
                if (!File.Exists(path))
                {
                    ResponseCreator.Make404NotFoundMessage(ref context);
                    return;
                }
            }
            else
            {
                MakeMessage(403, string.Format(@"content {0} not allowed.", context.Request.RawUrl), ref context);
                return;
            }
            FileInfo fileInfo = new FileInfo(path);
            FileStream fileStream = null;

            context.Response.ContentType = config.MimeTypes[Path.GetExtension(contentName)];

            if (fileInfo.Length == 0)
            {
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.OutputStream.Flush();
                context.Response.Close();
                return;
            }

            try
            {
                fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                MakeMessage(503, string.Format(@"content {0} is not readable", contentName), ref context);
                return;
            }

            // レンジf_from ～ f_to の計算、Response へのヘッダー書き込み
            bool mode_Range = false;
            long f_from = fileInfo.Length + 1;
            long f_to = -1;

            if (((context.Request.Headers.Get("Range")) ?? "") != "")
            {
                context.Response.SendChunked = true;
                context.Response.KeepAlive = false;
                foreach (string v in (context.Request.Headers.Get("Range")).Split(rangeSplit1, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!rangeItem.IsMatch(v)) { continue; }
                    string[] range_part = new string[] { "", "" };
                    int i = 0;
                    foreach (string w in v.Split(rangeSplit2, StringSplitOptions.None))
                    {
                        range_part[i] = w;
                        i++;
                    }
                    if (range_part[0] != "" && range_part[1] == "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        f_to = f_from + (RangeSplitSize - 1);
                        if (f_to > (fileInfo.Length - 1))
                        {
                            f_to = fileInfo.Length - 1;
                        }
                    }
                    if (range_part[0] != "" && range_part[1] != "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        long value_1 = Math.Min(long.Parse(range_part[1]), fileInfo.Length - 1);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                    if (range_part[0] == "" && range_part[1] != "")
                    {
                        long value_0 = Math.Max(0, fileInfo.Length - long.Parse(range_part[1]));
                        long value_1 = fileInfo.Length - 1;
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                }
                if (f_to < f_from)
                {
                    f_from = 0;
                    f_to = fileInfo.Length - 1;
                }
                long len0 = 1 + (f_to) - (f_from);

                context.Response.StatusCode = 206;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
                context.Response.AddHeader("Content-Range", string.Format(@"bytes {0}-{1}/{2}", f_from, f_to, fileInfo.Length));
                context.Response.AddHeader("Accept-Ranges", @"bytes");
                mode_Range = true;
            }
            else
            {
                context.Response.SendChunked = false;
                context.Response.KeepAlive = false;
                f_from = 0;
                f_to = fileInfo.Length - 1;
                long len0 = fileInfo.Length;
                context.Response.StatusCode = 200;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
            }
            // 出力の計算、分割送信
            long writeSize = SplitMax1 > (f_to - f_from + 1) ? (f_to - f_from + 1) : SplitMax1;
            if (context.Response.SendChunked)
            {
                writeSize = 64 * 1024;
            }
            byte[] buf = new byte[writeSize];
            long FullBuffers = (f_to - f_from) / writeSize;
            int RestLength = (int)(((f_to - f_from) - (FullBuffers * writeSize)) + 1);
            try
            {
                int out_len = 0;
                long out_total = 0;
                if (mode_Range)
                {
                    fileStream.Seek(f_from, SeekOrigin.Begin);
                }

                for (int i = 0; i < FullBuffers; i++)
                {
                    out_len = fileStream.Read(buf, 0, buf.Length);
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
                out_len = fileStream.Read(buf, 0, RestLength);
                if (out_len != 0)
                {
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("=={0} {1} Exception MakeAppContentBody():  {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
            }

            context.Response.Close();
            if (fileStream != null) { fileStream.Close(); }

            return;
        }

        /// <summary>
        /// Follows the same flow as MakeAppContentBody, but the name is resolved against the
        /// process's current directory and must then fall under config.WebuiRootDirectory to pass
        /// the containment test.
        /// </summary>
        public static void MakeWebuiContentBody(string contentName, ref Config config, ref HttpListenerContext context)
        {
            string path = Path.GetFullPath(@".\" + contentName);
            if (config.MimeTypes.ContainsKey(Path.GetExtension(contentName)))
            {
                if (!IsInsideDirectory(path, config.WebuiRootDirectory))
                {
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    return;
                }
                if (!File.Exists(path))
                {
                    ResponseCreator.Make404NotFoundMessage(ref context);
                    return;
                }
            }
            else
            {
                MakeMessage(403, string.Format(@"content {0} not allowed.", context.Request.RawUrl), ref context);
                return;
            }
            FileInfo fileInfo = new FileInfo(path);
            FileStream fileStream = null;

            context.Response.ContentType = config.MimeTypes[Path.GetExtension(contentName)];

            if (fileInfo.Length == 0)
            {
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.OutputStream.Flush();
                context.Response.Close();
                return;
            }

            try
            {
                fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                MakeMessage(503, string.Format(@"content {0} is not readable", contentName), ref context);
                return;
            }

            // レンジf_from ～ f_to の計算、Response へのヘッダー書き込み
            bool mode_Range = false;
            long f_from = fileInfo.Length + 1;
            long f_to = -1;

            if (((context.Request.Headers.Get("Range")) ?? "") != "")
            {
                context.Response.SendChunked = true;
                context.Response.KeepAlive = false;
                foreach (string v in (context.Request.Headers.Get("Range")).Split(rangeSplit1, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!rangeItem.IsMatch(v)) { continue; }
                    string[] range_part = new string[] { "", "" };
                    int i = 0;
                    foreach (string w in v.Split(rangeSplit2, StringSplitOptions.None))
                    {
                        range_part[i] = w;
                        i++;
                    }
                    if (range_part[0] != "" && range_part[1] == "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        f_to = f_from + (RangeSplitSize - 1);
                        if (f_to > (fileInfo.Length - 1))
                        {
                            f_to = fileInfo.Length - 1;
                        }
                    }
                    if (range_part[0] != "" && range_part[1] != "")
                    {
                        long value_0 = long.Parse(range_part[0]);
                        long value_1 = Math.Min(long.Parse(range_part[1]), fileInfo.Length - 1);
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                    if (range_part[0] == "" && range_part[1] != "")
                    {
                        long value_0 = Math.Max(0, fileInfo.Length - long.Parse(range_part[1]));
                        long value_1 = fileInfo.Length - 1;
                        if (value_0 < f_from)
                        {
                            f_from = value_0;
                        }
                        if (value_1 > f_to)
                        {
                            f_to = value_1;
                        }
                    }
                }
                if (f_to < f_from)
                {
                    f_from = 0;
                    f_to = fileInfo.Length - 1;
                }
                long len0 = 1 + (f_to) - (f_from);

                context.Response.StatusCode = 206;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
                context.Response.AddHeader("Content-Range", string.Format(@"bytes {0}-{1}/{2}", f_from, f_to, fileInfo.Length));
                context.Response.AddHeader("Accept-Ranges", @"bytes");
                mode_Range = true;
            }
            else
            {
                context.Response.SendChunked = false;
                context.Response.KeepAlive = false;
                f_from = 0;
                f_to = fileInfo.Length - 1;
                long len0 = fileInfo.Length;
                context.Response.StatusCode = 200;
                if (!context.Response.SendChunked)
                {
                    context.Response.ContentLength64 = len0;
                }
            }
            // 出力の計算、分割送信
            long writeSize = SplitMax1 > (f_to - f_from + 1) ? (f_to - f_from + 1) : SplitMax1;
            if (context.Response.SendChunked)
            {
                writeSize = 64 * 1024;
            }
            byte[] buf = new byte[writeSize];
            long FullBuffers = (f_to - f_from) / writeSize;
            int RestLength = (int)(((f_to - f_from) - (FullBuffers * writeSize)) + 1);
            try
            {
                int out_len = 0;
                long out_total = 0;
                if (mode_Range)
                {
                    fileStream.Seek(f_from, SeekOrigin.Begin);
                }

                for (int i = 0; i < FullBuffers; i++)
                {
                    out_len = fileStream.Read(buf, 0, buf.Length);
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
                out_len = fileStream.Read(buf, 0, RestLength);
                if (out_len != 0)
                {
                    context.Response.OutputStream.Write(buf, 0, out_len);
                    out_total += out_len;
                    if (context.Response.SendChunked)
                    {
                        context.Response.OutputStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("=={0} {1} Exception MakeAppContentBody():  {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
            }

            context.Response.Close();
            if (fileStream != null) { fileStream.Close(); }

            return;
        }

        /// <summary>
        /// Full-path prefix test with the root forced to end in a separator. Base C:\www admits
        /// C:\www\a.js but not C:\www2\a.js or C:\www itself, and case is ignored.
        /// </summary>
        private static bool IsInsideDirectory(string fullPath, string baseDirectory)
        {
            string root = Path.GetFullPath(baseDirectory + @"\");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Polls every 10 ms for up to 3000 rounds, about 30 seconds plus the time of the checks,
        /// and stops at the first hit; only existence is tested.
        /// </summary>
        private static bool WaitFileCreation(string filename)
        {
            // WAVファイル出力待ち 30秒
            for (int i = 0; i < (100 * 30); i++)
            {
                if (File.Exists(filename))
                {
                    break;
                }
                Thread.Sleep(10);
            }
            // The file is checked again after the loop, so one that appears during the last sleep
            // still counts.
            return File.Exists(filename);
        }
    }
}
