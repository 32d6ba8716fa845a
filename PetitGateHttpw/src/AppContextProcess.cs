/*
 * Serves static files from config.DocRootDirectory to GET requests routed under the app segment,
 * sending either the whole file or one merged byte range. ProcessApp rebuilds a relative path from
 * the remaining URL segments, then refuses in turn: non-GET requests with 501, extensions missing
 * from config.MimeTypes with 403, paths that resolve outside the root with 403, and missing files
 * with 404, each through ResponseCreator. It then folds the Range header into one inclusive span
 * f_from..f_to and writes the status and range headers. Finally it copies that span to the
 * response in fixed-size buffers and closes the file, then the response. The range and copy steps
 * match ResponseCreator.MakeAppContentBody.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text.RegularExpressions;


namespace PetitGateHttpw
{
    class AppContextProcess
    {
        /// <summary>
        /// Separators for the Range header value: "bytes=0-99, 200-" splits into "0-99" and "200-",
        /// and RemoveEmptyEntries drops the empty pieces left between adjacent separators.
        /// </summary>
        private static string[] rangeSplit1 = new string[] { "bytes=", ",", " " };
        private static string[] rangeSplit2 = new string[] { "-" };
        /// <summary>
        /// One range item is optional digits, a single dash and optional digits. The limit of 18
        /// digits a side keeps long.Parse below long.MaxValue, and a bare "-" matches but sets
        /// neither end.
        /// </summary>
        private static Regex rangeItem = new Regex(@"^[0-9]{0,18}-[0-9]{0,18}$");

        /// <summary>
        /// Prefix test on full paths, with the root forced to end in a separator. With base C:\www,
        /// the file C:\www2\a.js fails and C:\www\a.js passes; case is ignored.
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

        public static void ProcessApp(WCFClient control, Config config, string[] parts, ref HttpListenerContext context)
        {

            // The 2 MiB cap applies to the buffer for whole-file replies; RangeSplitSize, 4 MiB,
            // caps the span sent for an open-ended item such as bytes=100-.
            long SplitMax1 = 2 * 1024 * 1024;
            long RangeSplitSize = SplitMax1 * 2;

            // Segments after the first are joined with backslashes: parts app, css, a.css give
            // css\a.css.
            string contentName = string.Join(@"\", parts, 1, parts.Length - 1);
            // GetFullPath collapses .. segments, so the containment test below sees the resolved
            // target rather than the raw text.
            string path = Path.GetFullPath(config.DocRootDirectory + @"\" + contentName);
            
            if (context.Request.HttpMethod != "GET")
            {
                ResponseCreator.Make501NotImplementMessage(ref context);
                return;
            }
            // The key is the extension with its dot, such as .css; an extension not in the table
            // gets 403 without the file being looked up.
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
                ResponseCreator.MakeMessage(403, string.Format(@"content {0} not allowed.", context.Request.RawUrl), ref context);
                return;
            }

            // The outer catch turns an open failure, such as a file held with FileShare.None, into
            // a 503.
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                context.Response.ContentType = config.MimeTypes[Path.GetExtension(contentName)];

                // An empty file is answered 200 with no body before any Range parsing, since the
                // span math below would give f_to = -1 and a zero-length buffer.
                if (fileInfo.Length == 0)
                {
                    fileStream.Close();
                    context.Response.StatusCode = 200;
                    context.Response.ContentLength64 = 0;
                    context.Response.OutputStream.Flush();
                    context.Response.Close();
                    return;
                }

                // レンジf_from ～ f_to の計算、Response へのヘッダー書き込み
                bool mode_Range = false;
                // Both ends start outside any valid span, so the first item that applies sets
                // them; if no item applies, f_to stays below f_from.
                long f_from = fileInfo.Length + 1;
                long f_to = -1;

                if (((context.Request.Headers.Get("Range")) ?? "") != "")
                {
                    // Range replies go out chunked and close the connection afterwards, so the
                    // ContentLength64 branch further down is not taken on this path.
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
                        // Open-ended item "N-": f_from becomes the smallest start so far, and f_to
                        // is reset to f_from plus 4 MiB minus one, capped at the last byte. For a
                        // 10 MiB file, bytes=0- gives 0-4194303.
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
                        // Closed item "A-B": the end is capped at the last byte and the span
                        // widens to cover it. bytes=0-99,200-299 gives the one span 0-299, with
                        // the bytes in between included.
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
                        // Suffix item "-N" covers the last N bytes, floored at 0. For a 1000-byte
                        // file, -100 gives 900-999 and -5000 gives 0-999.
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
                    // No usable item, or a start past the end, falls back to the whole file, still
                    // with 206. For a 1000-byte file, bytes=5000-6000 leaves f_from at 1001 and
                    // f_to at 999, so 0-999 is sent.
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
                    // Chunked replies use 64 KiB buffers and flush after each write, so each piece
                    // leaves as soon as it is read.
                    writeSize = 64 * 1024;
                }
                byte[] buf = new byte[writeSize];
                long FullBuffers = (f_to - f_from) / writeSize;
                // Same split as in ResponseCreator: full buffers first, then the inclusive
                // remainder. For span 0 to 4194303 with a 64 KiB buffer: FullBuffers = 63 and
                // RestLength = 65536.
                int RestLength = (int)(((f_to - f_from) - (FullBuffers * writeSize)) + 1);
                int out_len = 0;
                long out_total = 0;
                try
                {
                    if (mode_Range)
                    {
                        // Only range replies seek; a whole-file reply starts at 0 because the
                        // stream was just opened.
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
                    // The final read asks for only RestLength bytes, so nothing past f_to is sent;
                    // a read that returns 0 writes nothing.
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
                    // A read or write failure is logged and execution falls through, so the file
                    // and the response are still closed below.
                    System.Console.WriteLine("=={0} {1} Exception ProcessApp(): {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
                }
                // The file is closed before the response, so it is released by the time the client
                // sees the end of the body.
                fileStream.Close();
                context.Response.Close();
            }
            catch (Exception)
            {
                ResponseCreator.MakeMessage(503, string.Format(@"{0} is not readable", context.Request.RawUrl), ref context);
                return;
            }
        }
    }
}
