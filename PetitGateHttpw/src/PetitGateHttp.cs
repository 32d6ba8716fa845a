/*
 * Runs an HTTP front end. The constructor reads the configuration from the arguments, raises
 * thread-pool limits, creates the work and document directories, checks the auth configuration,
 * and builds a per-avatar table of parameter names from Control. Open starts a garbage-collection
 * timer and the listener, which asks every method except OPTIONS for Basic authentication.
 * FirstDispatcher runs for each request. It re-arms listening, records and logs the client, splits
 * the path, adds CORS headers, authenticates, and routes on the first path segment to an API or
 * service processor. The client table XForwarded is shared across concurrent callbacks under a
 * lock. The parameter tables and valueStore are handed by reference to new processors on every
 * request.
 */
using System;
using System.Collections.Generic; 
using System.Linq;
 
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading;
using NAudio.Wave;
using System.Windows;
using System.Xml.Linq;

namespace PetitGateHttpw
{
    class PetitGateHttp
    {
        private System.Threading.Timer gcTimer;
        private Config Cfg;
        private WCFClient Control;
        private System.Net.HttpListener Listener;

        /// <summary>
        /// Starts empty here. It is only passed to each ApiContextPathProcess, which receives it by
        /// reference.
        /// </summary>
        Dictionary<int, RequestParam2> avatorParamsGetMethod = new Dictionary<int, RequestParam2>();

        /// <summary>
        /// Avatar key, then group name, then parameter name, then a flag. The constructor sets
        /// every flag to true.
        /// </summary>
        Dictionary<int, Dictionary<string, Dictionary<string, bool>>> voiceParamsGetMethod = new Dictionary<int, Dictionary<string, Dictionary<string, bool>>>();

        ValueStores valueStore = new ValueStores();

        /// <summary>
        /// Client address text mapped to the time it was last seen. Guarded by locking on the
        /// dictionary itself.
        /// </summary>
        Dictionary<String, DateTime> XForwarded = new Dictionary<string, DateTime>();
        /// <summary>
        /// Five minutes. Entries older than this are pruned on every request.
        /// </summary>
        TimeSpan PastTime = new TimeSpan(0,5,0);

        public PetitGateHttp(string[] args)
        {
            // Any setup exception is shown in a message box instead of being thrown, so the caller
            // still gets an instance.
            try
            {
                Cfg = new Config(args);
                Control = new WCFClient();
                int minWorker, minIOC;
                ThreadPool.GetMinThreads(out minWorker, out minIOC);
                int maxW, maxIOC;
                ThreadPool.GetMaxThreads(out maxW, out maxIOC);
                // A maximum worker count below 7 is raised to 7.
                if (maxW < 7)
                {
                    maxW += (7 - maxW);
                    ThreadPool.SetMaxThreads(maxW, maxIOC);
                }
                // The minimum is raised to 7 only when the maximum exceeds minimum plus 7.
                // Example: min 4, max 32767 gives a new min of 7. With min 4 and max 10, the min
                // stays at 4.
                if (maxW > (minWorker + 6 + 1) && minWorker < 7)
                {
                    minWorker += (7 - minWorker);
                    ThreadPool.SetMinThreads(minWorker, minIOC);
                }

                // An empty work or document root path aborts setup. Non-empty paths that do not
                // exist are created below.
                if (Cfg.WorkDirectory == "") { throw new Exception(string.Format("{0} not found.",Cfg.WorkDirectory)); }
                if (Cfg.DocRootDirectory == "") { throw new Exception(string.Format("{0} not found.",Cfg.DocRootDirectory)); }

                if (!System.IO.Directory.Exists(Cfg.WorkDirectory))
                {
                    System.IO.Directory.CreateDirectory(Cfg.WorkDirectory);
                }

                if (!System.IO.Directory.Exists(Cfg.DocRootDirectory))
                {
                    System.IO.Directory.CreateDirectory(Cfg.DocRootDirectory);
                }

                if (!Cfg.IsAuthSafe())
                {
                    throw new Exception("user not found in configuration.");
                }

                // For each avatar, each group returned by GetDefaultParams2 becomes a dictionary
                // of its parameter names, each set to true. Example: group g holding parameters p
                // and q gives [key][g][p] = true and [key][g][q] = true.
                Dictionary<int, string> avatorList = Control.AvatorList();

                foreach(KeyValuePair<int,string> elementA in avatorList)
                {
                    voiceParamsGetMethod.Add(elementA.Key, new Dictionary<string, Dictionary<string, bool>>());

                    foreach(KeyValuePair<string, Dictionary<string,Dictionary<string,decimal>>> elementB in Control.GetDefaultParams2(elementA.Key))
                    {
                        voiceParamsGetMethod[elementA.Key].Add(elementB.Key, new Dictionary<string, bool>());
                        foreach(KeyValuePair<string, Dictionary<string, decimal>> elementC in elementB.Value)
                        {
                            voiceParamsGetMethod[elementA.Key][elementB.Key].Add(elementC.Key, true);
                        }

                    }
                }
            }
            catch (Exception e) { MessageBox.Show(string.Format("http {0}", e.Message)); }
        }
        public void Open()
        {
            // The callback forces a full collection.
            gcTimer = new System.Threading.Timer((status) =>
            {
                GC.Collect();
            });
            // Fires immediately and then every 600000 ms, which is ten minutes.
            gcTimer.Change(0, 600000);

            Listener = new System.Net.HttpListener();
            Listener.IgnoreWriteExceptions = false;
            Listener.Prefixes.Add(Cfg.ListenUrl);
            // Picks the scheme per request, so preflight OPTIONS requests can arrive without
            // credentials.
            Listener.AuthenticationSchemeSelectorDelegate = AuthenticationSchemeForClient;

            Listener.Realm = "PetitGateHttp";
            Listener.Start();
            // Starts the accept loop. Each FirstDispatcher call starts the next accept.
            Listener.BeginGetContext(new AsyncCallback(FirstDispatcher), Listener);
        }
        public void Close()
        {
            if (Listener != null)
            {
                // Stopping makes the pending EndGetContext throw while IsListening is false, which
                // FirstDispatcher treats as the end of the loop.
                Listener.Stop();
            }
        }
        
        public void FirstDispatcher(IAsyncResult result)
        {
            System.Net.HttpListener listener = (System.Net.HttpListener)result.AsyncState;
            System.Net.HttpListenerContext context;
            try { context = listener.EndGetContext(result); }
            catch (Exception) when (!listener.IsListening) { return; }
            System.Net.HttpListenerRequest request = context.Request;

            string xFwdMsg = "";

            // New processors are built per request, but they share the same config, client and
            // tables through ref.
            ApiContextPathProcess apiContextPathProcess = new ApiContextPathProcess(ref Control, ref Cfg, ref voiceParamsGetMethod, ref avatorParamsGetMethod);
            ServiceContextPathProcess serviceContextPathProcess = new ServiceContextPathProcess(ref Control, ref Cfg, ref valueStore);

            // 次のリクエストを待機する
            listener.BeginGetContext(new AsyncCallback(FirstDispatcher), listener);
            // Headers are logged one per line, with Authorization left out so credentials do not
            // reach the console.
            string logHeaders = string.Join("\r\n", request.Headers.AllKeys.Where(h => !string.Equals(h, "Authorization", StringComparison.OrdinalIgnoreCase)).Select(h => h + ": " + request.Headers[h]));
            // Callbacks run concurrently on pool threads, so the shared client table is only
            // touched under its lock.
            lock (XForwarded) { xFwdMsg = MakeAccessHost(ref XForwarded, ref context); }
            Console.WriteLine("**{0} {1} Request [{2}] {3} {4}\n{5}", DateTime.Now, request.RequestTraceIdentifier.ToString(),xFwdMsg,request.HttpMethod, request.RawUrl,logHeaders);
            // Drops the query string, splits on '/', removes empty segments and unescapes each
            // one. Example: "/PLAY2/a%20b/?x=1" becomes ["PLAY2", "a b"].
            string[] dirs = Regex.Split(Regex.Replace(request.RawUrl, @"\?.*$", ""), @"/").Where(x => x != "").Select(v => Uri.UnescapeDataString(v)).ToArray();

            //CORS
            if (Cfg.EnableCORS) { EnableCORS(ref context); }
            // CORS headers are added before authentication, so 401 and 403 replies carry them too.
            // OPTIONS skips credentials because the selector made it anonymous.
            if(request.HttpMethod != "OPTIONS")
            {
                if (!AuthenticateCheck(ref context))
                {
                    return;
                }
            }
            
            // An empty path gets 404, and this is checked only after authentication.
            if (dirs.Length == 0){
                ResponseCreator.Make404NotFoundMessage(ref context);
                return;
            }

            // A preflight gets a 200 with only the CORS headers already set.
            if(request.HttpMethod == "OPTIONS")
            {
                ResponseCreator.MakeMessage(200, "Okey", ref context);
                return;
            }
            switch (dirs[0])
            {
                case "VERSION":
                case "AVATOR2":
                case "EMOTION":
                case "AVATOR2X":
                case "EFFECT":
                case "RESETPARM2":
                case "PLAYASYNC2":
                case "PLAY2":
                case "CID":
                    apiContextPathProcess.Dispatch(dirs, ref context);
                    break;
                case "SAVE2":
                    // When more distinct client addresses were seen in the last five minutes than
                    // Cfg.LimitXForwardedCount allows, SAVE2 returns a fixed wave file instead of
                    // being processed.
                    if (XForwarded.Count > Cfg.LimitXForwardedCount)
                    {
                        //client restriction
                        ResponseCreator.MakeWaveBody(@".\limitedannounce.wav", "limitedannounce.wav", 5000, ref context);
                    }
                    else
                    {
                        apiContextPathProcess.Dispatch(dirs, ref context);
                    }
                    break;
                case "STORE2":
                case "QUEUE2":
                case "webui":
                case "app":
                    serviceContextPathProcess.Dispatch(dirs, ref context);
                    break;
                case "favicon.ico":
                    // Served through the web UI content path, using the segment as the file name.
                    ResponseCreator.MakeWebuiContentBody(dirs[0], ref Cfg, ref context);
                    break;
                default:
                    // Any unknown first segment is refused.
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    break;
            }

            return;
        }
        /// <summary>
        /// Called by HttpListener for each incoming request before a context is produced.
        /// </summary>
        private AuthenticationSchemes AuthenticationSchemeForClient(HttpListenerRequest req)
        {
            // OPTIONSメソッドで来たら、認証不要
            if("OPTIONS" == req.HttpMethod)
            {
                return AuthenticationSchemes.Anonymous;
            }
            else
            {
                // それ以外なら、Basic認証
                return AuthenticationSchemes.Basic;
            }
        }
        /// <summary>
        /// Writes the error response itself and returns false. The caller then just stops.
        /// </summary>
        private bool AuthenticateCheck(ref System.Net.HttpListenerContext context)
        {
            //AuthorizationのBasic認証からユーザー名とパスワードを取得
            if (!context.User.Identity.IsAuthenticated)
            {
                // With no authenticated identity, the reply is 401.
                ResponseCreator.Make401UnauthorizedMessage(ref context);
                return false;
            }

            try
            {
                // If the identity is not a Basic identity, id is null and the dereference throws.
                // The catch below turns that into a 500.
                HttpListenerBasicIdentity id = context.User.Identity as HttpListenerBasicIdentity;
                string user = id.Name ?? "";
                string pass = id.Password ?? "";

                // An empty user name or password is refused with 403, as is a pair that the config
                // rejects.
                if (user == "" || pass == "")
                {
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    return false;
                }
                if (!Cfg.IsAuthSafe(user, pass))
                {
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    return false;
                }
            }catch(Exception)
            {
                ResponseCreator.Make500AnErrOccurredMessage(ref context);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Prefers the Forwarded header, then X-Forwarded-For, then the socket address. A header
        /// value is used whole as the key, so "a, b" is a single entry.
        /// </summary>
        private string MakeAccessHost(ref Dictionary<String, DateTime> XForwarded, ref System.Net.HttpListenerContext context)
        {
            string ipAddr = "";
            System.Net.HttpListenerRequest request = context.Request;
            
            if (request.Headers["Forwarded"] != null)
            {
                ipAddr = request.Headers["Forwarded"];
            }else if (request.Headers["X-Forwarded-For"] != null)
            {
                ipAddr = request.Headers["X-Forwarded-For"];
            }
            else
            {
                ipAddr = request.RemoteEndPoint.Address.ToString();
            }

            if (!XForwarded.ContainsKey(ipAddr))
            {
                XForwarded.Add(ipAddr, DateTime.Now);
            }
            else
            {
                XForwarded[ipAddr] = DateTime.Now;
            }

            if (XForwarded.Count > 0)
            {
                // Enumerates over a snapshot of the keys, because removing from the dictionary
                // while enumerating it would throw. Example: an entry last seen six minutes ago is
                // dropped, while one seen four minutes ago stays.
                foreach (string key in XForwarded.Keys.ToArray())
                {
                    if (DateTime.Now > XForwarded[key] + PastTime)
                    {
                        XForwarded.Remove(key);
                    }
                }
            }
            return ipAddr;
        }
        /// <summary>
        /// Headers are added to the response here and sent by whichever handler writes the
        /// response.
        /// </summary>
        private void EnableCORS(ref System.Net.HttpListenerContext context)
        {
            System.Net.HttpListenerRequest request = context.Request;
            System.Net.HttpListenerResponse response = context.Response;

            //依存関係を考えてヘッダーを付与する
            response.Headers.Add("Access-Control-Allow-Credentials", "true");
            if (request.Headers["Origin"] != null)
            {
                if(request.Headers["Origin"] == string.Format("http://{0}",Cfg.ListenHost))
                {
                    response.Headers.Add("Access-Control-Allow-Origin", string.Format("http://{0}", Cfg.ListenHost));
                }
                else
                {
                    response.Headers.Add("Access-Control-Allow-Origin", Cfg.AllowOrigin);
                }
            }
            else
            {
                //GETでアクセスされてるときはOriginがないから自身のHostを返せばいい
                if (request.Headers["Host"] == Cfg.ListenHost)
                {
                    response.Headers.Add("Access-Control-Allow-Origin", string.Format("http://{0}", Cfg.ListenHost));
                }
                else
                {
                    response.Headers.Add("Access-Control-Allow-Origin", Cfg.AllowOrigin);
                }
            }
            // Echoes the requested preflight method, or defaults to "GET, POST" when none was
            // sent.
            if ("" == request.Headers["Access-Control-Request-Method"] || request.Headers["Access-Control-Request-Method"] == null)
            {
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST");
            }
            else
            {
                response.Headers.Add("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"]);
            }
            // A fixed custom header name, followed by Cfg.AllowHeaders, is always allowed.
            string customHeader = "X-Seikaservercompact-Wavtime, " + Cfg.AllowHeaders;
            if ("" == request.Headers["Access-Control-Request-Headers"] || request.Headers["Access-Control-Request-Headers"] == null)
            {
                response.Headers.Add("Access-Control-Allow-Headers", customHeader);
            }
            else
            {
                // Example: a request for "content-type" yields "content-type, " followed by
                // customHeader.
                response.Headers.Add("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] + ", " + customHeader);
            }

        }
    }
}
