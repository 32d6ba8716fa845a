/*
 * Routes HTTP requests for named FIFO queues held in memory: a POST body is parsed as JSON into a
 * QueueParam and stored under the queue name, and a GET returns one QueueParam from that queue as
 * JSON. ProcessQueue checks the method and the path, then hands parts[1] to the GET or POST
 * handler as the queue name. All queues live in one static dictionary shared by every call and
 * created on the first request that passes both checks. Errors in either handler become a 500
 * response carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization.Json;

namespace PetitGateHttpw.Services
{
    class QueueContextProcess
    {
        /// <summary>
        /// Maps each queue name to its queue. It starts null and gains entries only through POST,
        /// so a GET for a name that was never posted gets 404.
        /// </summary>
        static Dictionary<string, QueueWrapper> ServiceQueue;
        public QueueContextProcess() { }

        public static void ProcessQueue(WCFClient control, Config config, string[] parts, ref HttpListenerContext context)
        {
            if(context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "POST")
            {
                ResponseCreator.Make501NotImplementMessage(ref context);
                return;
            }

            // Only a two-element parts array is served. For example, if the second element is
            // jobs, the request uses the queue named jobs; any other length gets 404.
            if (parts.Length != 2)
            {
                ResponseCreator.Make404NotFoundMessage(ref context);
                return;
            }

            if (ServiceQueue == null)
                ServiceQueue = new Dictionary<string, QueueWrapper>();

            if (context.Request.HttpMethod == "GET")
                GetQueueProcess(control, config, parts[1], ref context);
            else if(context.Request.HttpMethod == "POST")
                PostQueueProcess(control, config, parts[1], ref context);

        }
        static void PostQueueProcess(WCFClient control, Config config, string queuename, ref HttpListenerContext context)
        {
            try
            {
                QueueParam qparam;
                using (var st = context.Request.InputStream)
                {
                    DataContractJsonSerializerSettings wjs = new DataContractJsonSerializerSettings();
                    wjs.UseSimpleDictionaryFormat = true;
                    qparam = (new DataContractJsonSerializer(typeof(QueueParam), wjs)).ReadObject(st) as QueueParam;
                }

                // The first POST for a name creates its queue, and later POSTs for that name
                // append to the same queue.
                if (ServiceQueue.ContainsKey(queuename) == false)
                    ServiceQueue.Add(queuename, new QueueWrapper());

                ServiceQueue[queuename].AddQueue(qparam);

                ResponseCreator.MakeMessage((int)HttpStatusCode.OK, string.Format("data was queued in FIFO name {0}." , queuename), ref context);
            }
            catch (Exception ex)
            {
                ResponseCreator.Make500AnErrOccurredMessage(ex.Message, ref context);
            }
        }

        static void GetQueueProcess(WCFClient control, Config config, string queuename, ref HttpListenerContext context)
        {
            if (ServiceQueue.ContainsKey(queuename) == false)
            {
                ResponseCreator.MakeMessage((int)HttpStatusCode.NotFound, string.Format("FIFO name {0} was not found." , queuename), ref context);
                return;
            }

            // Status and content type are set before the body is written, because the response
            // headers are sent with the first write to the output stream.
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.ContentType = "application/json";
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(QueueParam));
                QueueParam result = ServiceQueue[queuename].ReadQueue();
                ser.WriteObject(context.Response.OutputStream, result);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                ResponseCreator.Make500AnErrOccurredMessage(ex.Message, ref context);
            }
        }
    }
}
