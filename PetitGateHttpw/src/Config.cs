/*
 * Reads the settings XML once, in the constructor, into public fields. The user list stays private
 * behind the two IsAuthSafe checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PetitGateHttpw
{
    /// <summary>
    /// The gateway's settings, read from PetitGateHttpw.settings.xml beside the program or from the
    /// file that args[0] names. Relative folders are taken from the program's own folder.
    /// </summary>
    class Config
    {
        public string ListenUrl;
        public string ListenHost;
        public string WorkDirectory;
        public string DocRootDirectory;
        public string WebuiRootDirectory;
        public Dictionary<string, string> MimeTypes;
        public bool EnableCORS;
        public string AllowOrigin;
        public string AllowHeaders;
        public int LimitXForwardedCount;
        private Dictionary<string, string> Users;

        public Config(string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            XElement root = XElement.Load(args.Length > 0 ? args[0] : Path.Combine(baseDirectory, "PetitGateHttpw.settings.xml"));

            ListenUrl = (string)root.Element("ListenUrl");
            ListenHost = new Uri(ListenUrl).Authority;
            // Path.Combine returns an absolute setting unchanged, and GetFullPath resolves ".." in
            // a relative one.
            Func<string, string> folder = name => Path.GetFullPath(Path.Combine(baseDirectory, (string)root.Element(name)));
            WorkDirectory = folder("WorkDirectory");
            DocRootDirectory = folder("DocRootDirectory");
            WebuiRootDirectory = folder("WebuiRootDirectory");
            MimeTypes = root.Element("MimeTypes").Elements("MimeType").ToDictionary(e => (string)e.Attribute("extension"), e => (string)e.Attribute("type"));
            // The bool and int casts throw when the element is missing, while string casts give
            // null.
            EnableCORS = (bool)root.Element("EnableCORS");
            AllowOrigin = (string)root.Element("AllowOrigin");
            AllowHeaders = (string)root.Element("AllowHeaders");
            LimitXForwardedCount = (int)root.Element("LimitXForwardedCount");
            // A duplicate user name makes ToDictionary throw, and so does a missing name
            // attribute, since its null key is refused; the same holds for MimeTypes extensions.
            Users = root.Element("Users").Elements("User").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("password"));
        }

        public bool IsAuthSafe()
        {
            // True when at least one user has both a non-empty name and a non-empty password.
            return Users.Any(u => !string.IsNullOrEmpty(u.Key) && !string.IsNullOrEmpty(u.Value));
        }

        public bool IsAuthSafe(string user, string pass)
        {
            return Users.ContainsKey(user) && Users[user] == pass;
        }
    }
}
