/*
 * Keeps a named list of data servers, each with a network client at the same index, and tracks
 * which server is selected. Entries come from a JSON config file read by the constructor, or from
 * the add, change and remove methods. Each of those methods first checks the IP, port, directory
 * and that the name is unique. UseServer clamps the selected index, and adding or removing an
 * entry sets it back to the first server. The NETClient property connects the selected server's
 * client on first access.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DataClient
{
    public partial class STPClient
    {
        #region Variables
        private Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Default config path, taken from the process working directory when the object is built;
        /// the second constructor replaces it before Config runs.
        /// </summary>
        private string confDir = Path.Combine(Directory.GetCurrentDirectory(), @"Config", @"config.json");
        private List<Struct.server> servers = new();
        /// <summary>
        /// Selected index, or -1 while the list is empty.
        /// </summary>
        private int serverDefault = -1;
        public int UseServer
        {
            get { return serverDefault; }
            set
            {
                // Clamps the requested index into range. With three servers, 5 becomes 2 and -2
                // becomes 0; with no servers, any value gives -1.
                serverDefault = servers.Count != 0 ? (value >= 0 ? (value < servers.Count ? value : (serverDefault = servers.Count - 1)) : 0) : -1;
            }
        }
        public Struct.server[] ListServers => servers.ToArray();
        /// <summary>
        /// Returns a copy of the selected entry, or null when nothing is selected.
        /// </summary>
        public Struct.server? Server => UseServer == -1 ? null : ((Struct.server?)ListServers[UseServer]);
        /// <summary>
        /// The client of the selected server, connected on first use. _netClient holds one client
        /// a server, in the order of the list.
        /// </summary>
        private NETClient NETClient
        {
            get
            {
                // Needs a selected server: while UseServer is -1, the list indexer throws
                // ArgumentOutOfRangeException.
                if (!_netClient[UseServer].Connected()) _netClient[UseServer].Connect();
                return _netClient[UseServer];
            }
        }
        private List<NETClient> _netClient = new();
        #endregion
        public int GetServerIdByName(string name)
        {
            // Returns the first index whose name matches exactly and case-sensitively, or -1.
            return servers.FindIndex(x => x.name == name);
        }
        public string GetServerNameById(int id)
        {
            // Ids out of range give null instead of throwing.
            return id < servers.Count && id >= 0 ? servers[id].name : null;
        }
        #region Config
        private bool CheckDataServer(string ip, int port, string dir)
        {
            // Only literal IPv4 or IPv6 addresses pass; host names fail to parse and are rejected.
            if (!IPAddress.TryParse(ip, out IPAddress ipout))
            {
                log.Warn("Ip address incorrect: " + ip + " .");
                return false;
            }

            // Port 0 is accepted; only values outside 0 to 65535 fail.
            if (port < 0 || port > 65535)
            {
                log.Warn("Port incorrect: " + port + ".");
                return false;
            }

            // The directory must exist on this machine when the server is added or changed.
            if (!Directory.Exists(dir))
            {
                log.Warn("Directory incorrect or not exist: " + dir + " .");
                return false;
            }

            return true;
        }
        #region Add Remove Change
        public bool AddServer(string name, string ip, int port, string dir)
        {
            //Check IP and port and dir
            if (!CheckDataServer(ip, port, dir))
            {
                log.Warn("Server not added: Data incorrect.");
                return false;
            }

            //Check name 
            if (string.IsNullOrEmpty(name))
            {
                log.Warn("Server not added: Incorrect name server.");
                return false;
            }
            if (servers.FindIndex(x => x.name == name) != -1)
            {
                log.Warn("Server not added: Server with this name exist.");
                return false;
            }

            servers.Add(new Struct.server(name, ip, port, dir));
            // Appending to both lists together keeps each client at the same index as its server.
            _netClient.Add(new NETClient() { Ip = ip, Port = port });
            // Every successful add resets the selection to the first server.
            UseServer = 0;
            log.Trace("Server (name=" + name + ";ip=" + ip + ";port=" + port + ";dir=" + dir + ") added.");
            return true;
        }
        public bool ChangeServerById(int id, string name, string ip, int port, string dir)
        {
            //Check id
            if (servers.Count == 0 || id >= servers.Count || id < 0)
            {
                log.Warn("Server not changed: Id incorrect.");
                return false;
            }

            //Check IP and port and dir
            if (!CheckDataServer(ip, port, dir))
            {
                log.Warn("Server not changed: Data incorrect.");
                return false;
            }

            //Check name 
            var idf = servers.FindIndex(x => x.name == name);
            // A name already held by this same id is allowed, so an entry can be changed without
            // renaming it.
            if (string.IsNullOrEmpty(name) || (idf != -1 && idf != id))
            {
                log.Warn("Server not changed: Name incorrect.");
                return false;
            }

            var srv = new Struct.server(name, ip, port, dir);

            log.Trace("Server id=" + id + " changed: name=" + name + ";ip=" + ip + ";port=" + port + ";dir=" + dir + ";.");
            servers[id] = srv;
            // The old client is replaced by a new, unconnected one, which NETClient connects on
            // its next use.
            _netClient[id] = new NETClient() { Ip = ip, Port = port };

            return true;
        }
        public bool ChangeServerByName(string name, string ip, int port, string dir)
        {
            int index = servers.FindIndex(x => x.name == name);
            if (index == -1)
            {
                log.Warn("Server not changed: Name incorrect or server not exist.");
                return false;
            }

            return ChangeServerById(index, name, ip, port, dir);
        }
        public bool RemoveServerById(int id)
        {
            if (servers.Count == 0 || id >= servers.Count || id < 0)
            {
                log.Warn("Server not removed: Id incorrect or list server are empty.");
                return false;
            }

            log.Trace("Server id=" + id + ";name=" + servers[id].name + ";ip=" + servers[id].ip + ";port=" + servers[id].port + ";dir=" + servers[id].dir + "; removed.");
            servers.RemoveAt(id);
            // Both lists shrink at the same index so they stay aligned.
            _netClient.RemoveAt(id);
            // Selection goes back to the first server, or becomes -1 through the setter's clamp
            // when the last server was removed.
            UseServer = 0;

            return true;
        }
        public bool RemoveServer(int id) => RemoveServerById(id);
        public bool RemoveServerByName(string name)
        {
            int index = servers.FindIndex(x => x.name == name);
            if (index == -1)
            {
                log.Warn("Server not removed: Name incorrect or server not exist.");
                return false;
            }

            return RemoveServerById(index);
        }

        #endregion
        /// <summary>
        /// A file that cannot be read or parsed, or holds no object, leaves the list empty. Failed
        /// entries are skipped, so the other entries still load.
        /// </summary>
        private void Config()
        {
            string conf;
            try
            {
                conf = File.ReadAllText(confDir);
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Can't read config file from " + confDir + ".");
                return;
            }
            JObject configjson;
            try
            {
                // A JSON array or scalar is not a JObject, so the cast yields null and the check
                // below returns.
                configjson = JsonConvert.DeserializeObject(conf) as JObject;
            }
            catch (JsonException ex)
            {
                log.Warn(ex, "Can't parse config file " + confDir + ".");
                return;
            }
            // An empty servers array also returns here, because it has no values.
            if (configjson == null || !configjson.HasValues || configjson["servers"] == null || !configjson["servers"].HasValues || configjson["servers"].Type != JTokenType.Array)
            {
                log.Warn("Doesn't exist \"servers\" object in config file.");
                return;
            }

            int k = -1;
            foreach (var i in configjson["servers"])
            {
                k++;
                // Missing or wrongly typed fields take defaults. CheckDataServer rejects the empty
                // IP, port -1 and empty directory, while the name default is accepted.
                string name = i["name"]?.Type == JTokenType.String ? (string)i["name"] : "default";
                string ip = i["ip"]?.Type == JTokenType.String ? (string)i["ip"] : "";
                int port = i["port"]?.Type == JTokenType.Integer ? (int)i["port"] : -1;
                string dir = i["dir"]?.Type == JTokenType.String ? (string)i["dir"] : "";

                bool res = false;
                // A name seen earlier in the file is overwritten instead of rejected. With two
                // entries named a, the second entry's data replaces the first at index 0.
                if (GetServerIdByName(name) == -1)
                    res = AddServer(name, ip, port, dir);
                else
                    res = ChangeServerByName(name, ip, port, dir);

                // k is the zero-based position of the entry in the servers array.
                if (!res)
                    log.Trace("Can't add or change server #" + k + " from conf file.");
            }
        }
        #endregion
        #region Constructor
        public STPClient()
        {
            log.Trace("Create instance class.");
            // Config runs after the field initializers, so the lists and the default path already
            // exist.
            Config();
        }
        public STPClient(string confDir)
        {
            log.Trace("Create instance class with dir:" + confDir + ".");
            // The path has to be set before Config reads it.
            this.confDir = confDir;
            Config();
        }
        #endregion
    }
}
