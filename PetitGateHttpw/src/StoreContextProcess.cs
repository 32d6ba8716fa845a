/*
 * Reads and writes named entries in a shared ValueStores over HTTP, accepting only GET and POST.
 * ProcessStore checks the method and the segment count, then hands off. GetStoreProcess serializes
 * the stored values as JSON, and PostStoreProcess parses a JSON StoreParam body and stores it.
 * Errors go out through ResponseCreator as JSON messages with 404, 409, 500 or 501.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;


namespace PetitGateHttpw
{
    class StoreContextProcess
    {
        public static void ProcessStore(WCFClient control, Config config, string[] parts, ref ValueStores vstore, ref HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "POST")
            {
                ResponseCreator.Make501NotImplementMessage(ref context);
                return;
            }
            // POST is allowed with one or two parts and GET with two or three. So GET with STORE2
            // alone, or POST with three parts, gets 404.
            if ((context.Request.HttpMethod == "POST" && parts.Length > 2) || (context.Request.HttpMethod == "GET" && (parts.Length < 2 || parts.Length > 3)))
            {
                ResponseCreator.Make404NotFoundMessage(ref context);
                return;
            }
            if (context.Request.HttpMethod == "GET")
            {
                // With three segments the key is parts[2] and flash is true; with two it is parts[1]
                // and flash is false. What flash changes is decided inside ValueStores.
                if (parts.Length == 3)
                {
                    GetStoreProcess(control, config, ref vstore, parts[2], ref context, true);
                }
                else
                {
                    GetStoreProcess(control, config, ref vstore, parts[1], ref context, false);
                }
                return;
            }
            if (context.Request.HttpMethod == "POST")
            {
                // POST with two parts sets newdeclare true, and with one part false. The second
                // part's text is not read, because the name comes from the body; what newdeclare
                // changes is decided in ValueStores.StoreValue.
                if (parts.Length == 2)
                {
                    PostStoreProcess(control, config, ref vstore, ref context, true);
                }
                else
                {
                    PostStoreProcess(control, config, ref vstore, ref context, false);
                }
                return;
            }
        }

        /// <summary>
        /// The body must be JSON for StoreParam, with dictionaries as plain objects through
        /// UseSimpleDictionaryFormat. Any failure, including a parse error, becomes a 500 carrying
        /// the exception message.
        /// </summary>
        private static void PostStoreProcess(WCFClient control, Config config, ref ValueStores vstore, ref HttpListenerContext context, bool newdeclare = false)
        {
            try
            {
                StoreParam param;
                using (var stream = context.Request.InputStream)
                {
                    var settings = new DataContractJsonSerializerSettings();
                    settings.UseSimpleDictionaryFormat = true;
                    var serializer = new DataContractJsonSerializer(typeof(StoreParam), settings);
                    param = serializer.ReadObject(stream) as StoreParam;
                }
                // When StoreValue returns false, the reply is 409.
                if (vstore.StoreValue(param.name, param.vals, newdeclare))
                {
                    ResponseCreator.MakeMessage(200, string.Format(@"key-value pair name {0} was stored.", param.name), ref context);
                }
                else
                {
                    ResponseCreator.MakeMessage(409, string.Format(@"key-value pair name {0} was already stored.", param.name), ref context);
                }
                return;
            }
            catch (Exception ex)
            {
                ResponseCreator.Make500AnErrOccurredMessage(ex.Message, ref context);
                return;
            }
        }

        private static void GetStoreProcess(WCFClient control, Config config, ref ValueStores vstore, string keyname, ref HttpListenerContext context, bool flash = false)
        {
            // 200 and JSON are set up front for the success path; MakeMessage overrides the status
            // on 404 and 500.
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            try
            {
                StoreParam result = new StoreParam();
                // This serializer is built without the UseSimpleDictionaryFormat setting that the
                // POST reader uses.
                var serializer = new DataContractJsonSerializer(typeof(StoreParam));
                result.name = keyname;
                result.vals = vstore.ReadValue(keyname, flash);
                if (result.vals == null)
                {
                    ResponseCreator.MakeMessage(404, string.Format(@"key-value pair name {0} was not found.", keyname), ref context);
                    return;
                }
                // Writes the StoreParam JSON straight into the body, then closes the response.
                serializer.WriteObject(context.Response.OutputStream, result);
                context.Response.Close();
                return;
            }
            catch (Exception ex)
            {
                ResponseCreator.Make500AnErrOccurredMessage(ex.Message, ref context);
                return;
            }
        }

    }
}
