/*
 * Serves a fixed set of web UI files from config.WebuiRootDirectory to GET requests. ProcessWebui
 * maps the joined path segments onto a whitelist: an empty path gives seikasanjs.html, SeikaSan.js
 * and silent.wav are served by name, and any other name is served as damedame.txt. The chosen file
 * then passes the same extension, containment and existence checks as the other file handlers. It
 * is sent whole with Content-Length in buffers of at most 2 MiB, and Range headers are not read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;

namespace PetitGateHttpw
{
    class WebuiContextProcess
    {
        /// <summary>
        /// Same prefix test as in AppContextProcess: the root is forced to end in a separator, and
        /// case is ignored.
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

        public static void ProcessWebui(WCFClient control, Config config, string[] parts, ref HttpListenerContext context)
        {
            long SplitMax1 = 2 * 1024 * 1024;

            string path;
            // parts webui alone gives the empty string, and webui plus two empty segments gives a
            // single backslash; both pick the start page.
            string contentName = string.Join(@"\", parts, 1, parts.Length - 1);
            string fileName = "";
            if (context.Request.HttpMethod != "GET")
            {
                ResponseCreator.Make501NotImplementMessage(ref context);
                return;
            }

            switch (contentName)
            {
                case @"\":
                case "":
                    path = Path.GetFullPath(config.WebuiRootDirectory + @"\seikasanjs.html");
                    fileName = "seikasanjs.html";
                    break;
                // Matches are exact and case-sensitive, so seikasan.js falls to the default.
                case @"SeikaSan.js":
                case @"silent.wav":
                    path = Path.GetFullPath(config.WebuiRootDirectory + @"\" + contentName);
                    fileName = contentName;
                    break;
                default:
                    // Any other name, including one with .., is replaced by this file, so the
                    // request text never becomes part of the path.
                    path = Path.GetFullPath(config.WebuiRootDirectory + @"\damedame.txt");
                    fileName = "damedame.txt";
                    break;
            }



            // The extension is taken from the mapped fileName, not from the request.
            if (config.MimeTypes.ContainsKey(Path.GetExtension(fileName)))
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
                ResponseCreator.MakeMessage(403, string.Format(@"content {0} not allowed.", context.Request.RawUrl), ref context);
                return;
            }

            FileInfo fileInfo = new FileInfo(path);

            // An empty file is answered before ContentType is set, so that reply carries no type
            // from this method.
            if (fileInfo.Length == 0)
            {
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.OutputStream.Flush();
                context.Response.Close();
                return;
            }

            context.Response.ContentType = config.MimeTypes[Path.GetExtension(fileName)];


            long fileSize = fileInfo.Length;
            context.Response.SendChunked = false;
            context.Response.KeepAlive = false;

            context.Response.StatusCode = 200;
            if (!context.Response.SendChunked)
            {
                context.Response.ContentLength64 = fileSize;
            }

            long writeSize = (SplitMax1 > fileSize) ? fileSize : SplitMax1;
            // An exception from OpenRead is not caught here and passes to the caller.
            using (FileStream fileStream = fileInfo.OpenRead())
            {
                if (context.Response.SendChunked)
                {
                    writeSize = 64 * 1024;
                }
                // Unlike the range code, here the remainder is fileSize minus the full buffers
                // without +1. A file exactly 2 MiB long gives FullBuffers 1 and RestLength 0, and
                // the final read returns 0 and writes nothing.
                long FullBuffers = fileSize / writeSize;
                // A 1000-byte file gives writeSize 1000, FullBuffers 1 and RestLength 0, so the
                // loop sends it in one read.
                int RestLength = (int)(fileSize - FullBuffers * writeSize);
                byte[] buf = new byte[writeSize];
                int out_len = 0;
                long out_total = 0;
                try
                {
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
                    // A failure mid-copy is logged; the stream and the response are still closed
                    // below.
                    System.Console.WriteLine("=={0} {1} Exception ProcessWebui(): {2}", DateTime.Now, context.Request.RequestTraceIdentifier.ToString(), ex.Message);
                }
                fileStream.Close();
            }
            context.Response.Close();
        }
    }
}
