/*
 * Answers the voice routes of the gateway. Dispatch checks the method and segment count of a split
 * path, then does one of three things: it writes JSON about versions and voices, changes a stored
 * effect or emotion value of a cid, or hands texts to ProcessTalk to speak or save through the
 * WCFClient. VoiceParams only tells which cids, categories and names exist. AvatorParams holds the
 * current values per cid, made from the service's defaults on first use and shared by all
 * requests, so reads and writes lock it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using NAudio.Wave;

namespace PetitGateHttpw
{
    class ApiContextPathProcess
    {
        private WCFClient Control;
        private Config Configs;
        /// <summary>
        /// cid → category ("effect" or "emotion") → parameter name; only the keys are read here, as
        /// the list of what a cid accepts.
        /// </summary>
        private Dictionary<int, Dictionary<string, Dictionary<string, bool>>> VoiceParams;
        /// <summary>
        /// Filled lazily by GetAvatorParam; the dictionary is the lock for adding or replacing
        /// entries, and each RequestParam2 is the lock for changing its values.
        /// </summary>
        private Dictionary<int, RequestParam2> AvatorParams;
        /// <summary>
        /// Makes a Dictionary read and write as a plain JSON object such as {"speed":1.2} instead
        /// of a list of key/value pairs.
        /// </summary>
        private static DataContractJsonSerializerSettings JsonSettings = new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true };

        public ApiContextPathProcess(ref WCFClient control, ref Config config, ref Dictionary<int, Dictionary<string, Dictionary<string, bool>>> voiceParamsGetMethod, ref Dictionary<int, RequestParam2> avatorParamsGetMethod)
        {
            Control = control;
            Configs = config;
            VoiceParams = voiceParamsGetMethod;
            AvatorParams = avatorParamsGetMethod;
        }

        /// <summary>
        /// parts[0] selects the voice route and parts[1] is the cid where the route takes one.
        /// </summary>
        public void Dispatch(string[] parts, ref HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            bool post = method == "POST";
            bool takesPost = parts[0] == "PLAY2" || parts[0] == "PLAYASYNC2" || parts[0] == "SAVE2";

            // GET is allowed on every route, POST only on the three talk routes, whose texts and
            // values then come from the JSON body; anything else gets 501.
            if (method != "GET" && !(post && takesPost))
            {
                ResponseCreator.Make501NotImplementMessage(ref context);
                return;
            }
            // Each route takes a fixed count of segments, AVATOR2 one or two, and GET PLAY2, PLAYASYNC2
            // and SAVE2 at least one text after the cid.
            int length = parts[0] == "VERSION" ? 1 : (parts[0] == "EFFECT" || parts[0] == "EMOTION") ? 4 : 2;
            // A POST talk route has only route and cid (2 segments), while GET puts texts in the
            // path: "PLAY2/2000/hello/world" passes with 4 segments and speaks "hello" and
            // "world".
            bool textsFollow = takesPost && !post;
            if (!(parts[0] == "AVATOR2" && parts.Length == 1) && (textsFollow ? parts.Length < 3 : parts.Length != length))
            {
                ResponseCreator.Make404NotFoundMessage(ref context);
                return;
            }
            try
            {
                if (parts[0] == "VERSION")
                {
                    MakeJsonBody(new VersionParam() { version = Assembly.GetExecutingAssembly().GetName().Version.ToString() }, ref context);
                    return;
                }
                if (parts[0] == "AVATOR2" && parts.Length == 1)
                {
                    MakeJsonBody(Control.AvatorList().ToDictionary(v => v.Key.ToString(), v => v.Value), ref context);
                    return;
                }
                if (parts[0] == "CID")
                {
                    // Matches the voice name exactly and takes the first match; with none,
                    // FirstOrDefault gives a default pair whose Value is null.
                    KeyValuePair<int, string> avator = Control.AvatorList().FirstOrDefault(v => v.Value == parts[1]);
                    if (avator.Value == null)
                    {
                        ResponseCreator.Make404NotFoundMessage(ref context);
                        return;
                    }
                    MakeJsonBody(new CidParam() { cid = avator.Key }, ref context);
                    return;
                }

                int cid;
                if (!int.TryParse(parts[1], out cid))
                {
                    ResponseCreator.Make404NotFoundMessage(ref context);
                    return;
                }
                // A cid missing from VoiceParams is refused here, before any remote call or
                // AvatorParams entry is made for it.
                if (!VoiceParams.ContainsKey(cid))
                {
                    ResponseCreator.Make404NotFoundMessage(cid, ref context);
                    return;
                }

                switch (parts[0])
                {
                    case "AVATOR2":
                        MakeJsonBody(Control.GetDefaultParams2(cid), ref context);
                        break;
                    case "AVATOR2X":
                        MakeJsonBody(GetAvatorParam(cid), ref context);
                        break;
                    case "EFFECT":
                    case "EMOTION":
                        string category = parts[0].ToLower();
                        // The lowercased route must name a category of this cid and parts[2] a
                        // parameter in it; "EFFECT/2000/speed/1.5" needs
                        // VoiceParams[2000]["effect"]["speed"].
                        if (!VoiceParams[cid].ContainsKey(category) || !VoiceParams[cid][category].ContainsKey(parts[2]))
                        {
                            ResponseCreator.Make404NotFoundMessage(ref context);
                            return;
                        }
                        // The invariant culture reads "1.5" as one and a half on any host locale;
                        // text that is no number throws and ends as a 500, and no range is checked
                        // here.
                        decimal value = decimal.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                        RequestParam2 param = GetAvatorParam(cid);
                        // Locked so GetTalkParam never copies the dictionary while it changes.
                        lock (param)
                        {
                            (category == "effect" ? param.Effects : param.Emotions)[parts[2]] = value;
                        }
                        ResponseCreator.MakeMessage(200, string.Format(@"cid {0} {1} {2} was set to {3}.", cid, category, parts[2], value), ref context);
                        break;
                    case "RESETPARM2":
                        // Swaps in a new default object; a request that already holds the old one
                        // keeps using it.
                        lock (AvatorParams)
                        {
                            AvatorParams[cid] = GetDefaultParam(cid);
                        }
                        ResponseCreator.MakeMessage(200, string.Format(@"cid {0} parameters were reset.", cid), ref context);
                        break;
                    default:
                        // POST takes texts and values from the body; GET uses the path texts after
                        // the cid with a copy of the stored values.
                        ProcessTalk(parts[0], cid, post ? ReadRequestParam(ref context) : GetTalkParam(cid, parts.Skip(2).ToArray()), ref context);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a remote fault, a bad JSON body or a bad number, answers
                // 500 with the exception message.
                ResponseCreator.Make500AnErrOccurredMessage(ex.Message, ref context);
            }
        }

        /// <summary>
        /// PLAY2 waits for the speech, PLAYASYNC2 answers at once and SAVE2 sends the WAV that the
        /// voice service wrote under WorkDirectory, deleting it after.
        /// </summary>
        private void ProcessTalk(string route, int cid, RequestParam2 param, ref HttpListenerContext context)
        {
            // TalkTexts wins when a body gives both it and TalkText.
            string[] talktexts = param.TalkTexts ?? new string[] { param.TalkText };
            switch (route)
            {
                case "PLAY2":
                    double playtime = Control.Talk2(cid, talktexts, param.Effects, param.Emotions);
                    ResponseCreator.MakeMessage(200, string.Format(@"cid {0} talked in {1} ms.", cid, playtime), ref context);
                    break;
                case "PLAYASYNC2":
                    Control.TalkAsync2(cid, talktexts, param.Effects, param.Emotions);
                    ResponseCreator.MakeMessage(200, string.Format(@"cid {0} started talking.", cid), ref context);
                    break;
                case "SAVE2":
                    string filepath = Path.Combine(Configs.WorkDirectory, Guid.NewGuid().ToString() + ".wav");
                    try
                    {
                        Control.Save2(cid, talktexts, filepath, param.Effects, param.Emotions);
                        double wavtime;
                        using (WaveFileReader reader = new WaveFileReader(filepath))
                        {
                            wavtime = reader.TotalTime.TotalMilliseconds;
                        }
                        ResponseCreator.MakeWaveBody(filepath, cid, wavtime, ref context);
                    }
                    finally
                    {
                        // Runs even when saving or sending fails, so no WAV is left in
                        // WorkDirectory; File.Delete does not throw if the file was never written.
                        File.Delete(filepath);
                    }
                    break;
            }
        }

        private RequestParam2 ReadRequestParam(ref HttpListenerContext context)
        {
            using (var stream = context.Request.InputStream)
            {
                return (RequestParam2)new DataContractJsonSerializer(typeof(RequestParam2), JsonSettings).ReadObject(stream);
            }
        }

        /// <summary>
        /// The texts of a GET request with a copy of the parameters that GET requests of the voice use.
        /// </summary>
        private RequestParam2 GetTalkParam(int cid, string[] talktexts)
        {
            RequestParam2 param = GetAvatorParam(cid);
            lock (param)
            {
                // Fresh dictionaries let the talk call run outside the lock while EFFECT or
                // EMOTION requests keep changing the stored ones.
                return new RequestParam2() { TalkTexts = talktexts, Effects = new Dictionary<string, decimal>(param.Effects), Emotions = new Dictionary<string, decimal>(param.Emotions) };
            }
        }

        private RequestParam2 GetAvatorParam(int cid)
        {
            lock (AvatorParams)
            {
                // A cid's first use asks the service for defaults while AvatorParams is locked, so
                // requests for other cids wait for that call.
                if (!AvatorParams.ContainsKey(cid))
                {
                    AvatorParams[cid] = GetDefaultParam(cid);
                }
                return AvatorParams[cid];
            }
        }

        private RequestParam2 GetDefaultParam(int cid)
        {
            Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> defaults = Control.GetDefaultParams2(cid);
            // Keeps only the "value" of each parameter's value/min/max/step set, so
            // {"speed":{"value":1.0,...}} becomes {"speed":1.0}; a missing category gives an empty
            // dictionary.
            Func<string, Dictionary<string, decimal>> values = category => defaults.ContainsKey(category) ? defaults[category].ToDictionary(v => v.Key, v => v.Value["value"]) : new Dictionary<string, decimal>();
            return new RequestParam2() { Effects = values("effect"), Emotions = values("emotion") };
        }

        private static void MakeJsonBody<T>(T result, ref HttpListenerContext context)
        {
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            new DataContractJsonSerializer(typeof(T), JsonSettings).WriteObject(context.Response.OutputStream, result);
            context.Response.Close();
        }
    }
}
