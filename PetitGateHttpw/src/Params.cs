/*
 * Defines the JSON data contracts for request bodies: queued values, talk text with effect and
 * emotion values, named stores, a cid and a version string. It also defines ValueStores, an
 * in-memory map from a name to a list of strings, whose reads and writes all go through one lock
 * so that request threads can share it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;

namespace PetitGateHttpw
{
    /// <summary>
    /// Maps JSON keys "values" and "value" onto vals and val. A key that is missing from the JSON
    /// leaves its property null after deserialization, so readers must check both.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class QueueParam
    {
        [System.Runtime.Serialization.DataMember(Name = "values")]
        public string[] vals { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "value")]
        public string val { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class RequestParam2
    {
        /// <summary>
        /// Both a single "talktext" and a "talktexts" array are accepted. Any of these members can
        /// be null when its key is absent.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "talktext")]
        public string TalkText { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "talktexts")]
        public string[] TalkTexts { get; set; }

        /// <summary>
        /// Maps each effect name to a decimal value. Emotions below uses the same name-to-decimal
        /// form.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "effects")]
        public Dictionary<string, decimal> Effects { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "emotions")]
        public Dictionary<string, decimal> Emotions { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class StoreParam
    {
        [System.Runtime.Serialization.DataMember(Name = "name")]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "value")]
        public List<string> vals { get; set; }
    }

    public class ValueStores
    {
        /// <summary>
        /// Each name maps to the list instance that the caller passed to StoreValue. Only ReadValue
        /// copies the list on the way out.
        /// </summary>
        Dictionary<string, List<string>> valuePairs;
        /// <summary>
        /// Every public method takes this lock, so checking for a key and then changing it happens
        /// as one step.
        /// </summary>
        private object lockObj = new object();

        public ValueStores()
        {
            valuePairs = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// With newdeclare true, the value is only added and the method returns true when the name
        /// is new. It returns false and leaves the existing list alone when the name is taken.
        /// Otherwise it inserts or overwrites and always returns true. Example: StoreValue("a", x,
        /// true) gives true, a second StoreValue("a", y, true) gives false and keeps x, and
        /// StoreValue("a", y) gives true and replaces x with y.
        /// </summary>
        public bool StoreValue(string keyname, List<string> val, bool newdeclare = false)
        {
            bool res = false;
            lock (lockObj)
            {
                if (newdeclare)
                {
                    if (!valuePairs.ContainsKey(keyname))
                    {
                        valuePairs.Add(keyname, val);
                        res = true;
                    }
                }
                else
                {
                    if (!valuePairs.ContainsKey(keyname))
                    {
                        valuePairs.Add(keyname, val);
                    }
                    else
                    {
                        valuePairs[keyname] = val;
                    }
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns a copy of the stored list, or null when the name is unknown. Callers can change
        /// the copy without touching the store. With flash true, the entry is removed in the same
        /// locked step, so only one reader gets the value.
        /// </summary>
        public List<string> ReadValue(string keyname, bool flash = false)
        {
            List<string> res = null;

            lock (lockObj)
            {
                if (valuePairs.ContainsKey(keyname))
                {
                    res = new List<string>(valuePairs[keyname]);
                    if (flash) { valuePairs.Remove(keyname); }
                }
            }

            return res;
        }

        /// <summary>
        /// Does nothing for an unknown name.
        /// </summary>
        public void RemoveValue(string keyname)
        {
            lock (lockObj)
            {
                if (valuePairs.ContainsKey(keyname))
                {
                    valuePairs.Remove(keyname);
                }
            }
        }
    }

    [System.Runtime.Serialization.DataContract]
    public class CidParam
    {
        [System.Runtime.Serialization.DataMember(Name = "cid")]
        public int cid { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class VersionParam
    {
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string version { get; set; }
    }
}
