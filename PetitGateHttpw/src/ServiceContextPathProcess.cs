/*
 * Routes a request by its first path segment to the handler for that area, passing along the
 * WCFClient, Config and ValueStores captured at construction.
 */
using System.Net;
using System.Net.Http;


namespace PetitGateHttpw
{
    class ServiceContextPathProcess
    {
        private WCFClient Control;
        private Config Configs;
        private ValueStores VStore;

        /// <summary>
        /// The ref parameters are only copied into fields, and the instance keeps those references
        /// for every Dispatch.
        /// </summary>
        public ServiceContextPathProcess(ref WCFClient control, ref Config config, ref ValueStores vstore)
        {
            Control = control;
            Configs = config;
            VStore = vstore;
        }

        /// <summary>
        /// parts[0] is compared case-sensitively: STORE2, QUEUE2, webui and app are handled, and
        /// any other value gets 403. An empty parts array throws before any reply is sent.
        /// </summary>
        public void Dispatch(string[] parts, ref HttpListenerContext context)
        {
            switch (parts[0])
            {
                case "STORE2":
                    StoreContextProcess.ProcessStore(Control, Configs, parts, ref VStore, ref context);
                    break;
                case "QUEUE2":
                    Services.QueueContextProcess.ProcessQueue(Control, Configs, parts, ref context);
                    break;
                case "webui":
                    WebuiContextProcess.ProcessWebui(Control, Configs, parts, ref context);
                    break;
                case "app":
                    AppContextProcess.ProcessApp(Control, Configs, parts, ref context);
                    break;
                default:
                    ResponseCreator.Make403ForbiddenMessage(ref context);
                    break;
            }
        }
    }
}
