/*
 * Keeps the server list in _serverData.server, and adds, edits or removes entries by index or by
 * name, writing each result through SaveServerToFile. UseServer holds the index of the server in
 * use, or -1 for none. The by-name methods resolve the name with GetServerIdByName, so an unknown
 * name gives -1, fails the index checks and returns false.
 */
using System;
using System.Windows.Forms;
using DataClient.Struct;

namespace DataClient
{
	public partial class STPClient
	{
        public int UseServer { get; set; } = -1;
        public server[] ListServers { get => _serverData.server; }

        public int GetServerIdByName(string name)
        {
            for (int i = 0; i < ListServers.Length; i++)
                if (ListServers[i].name == name)
                    return i;
            return -1;
        }
        /// <summary>
        /// No range check is made: an id outside the list throws IndexOutOfRangeException.
        /// </summary>
        public string GetServerNameById(int id) => ListServers[id].name;

        /// <summary>
        /// Copies the list into an array one longer, with the new entry last. The file is written
        /// before the list is swapped, and the method returns true whenever it doesn't throw.
        /// </summary>
        public bool AddServer(string name, string ip, int port, string dir)
        {
            server[] servers = new server[ListServers.Length + 1];
            servers[ListServers.Length] = new server(name, ip, port, dir);
            Array.Copy(ListServers, servers, ListServers.Length);
            SaveServerToFile(servers);
            _serverData.server = servers;
            return true;
        }
        public bool ChangeServerById(int id, string name, string ip, int port, string dir)
        {
            if (id >= 0 && id < ListServers.Length && ListServers.Length > 0)
            {
                // server is a struct, but indexing the array edits the stored element itself, so
                // no write-back is needed.
                ListServers[id].ip = ip;
                ListServers[id].port = port;
                ListServers[id].dir = dir;
                SaveServerToFile(ListServers);
                if (id == UseServer)
                {
                    IP = ip;
                    Port = port;
                    Dir = dir;
                }
                return true;
            }
            return false;
        }
        public bool ChangeServerByName(string name, string ip, int port, string dir) => ChangeServerById(GetServerIdByName(name), name, ip, port, dir);

        public bool RemoveServerById(int id)
        {
            if (id >= 0 && id < ListServers.Length && ListServers.Length > 0)
            {
                server[] servers = new server[ListServers.Length-1];

                Array.Copy(ListServers, servers, id);
                // Removing id 1 from three entries copies entry 0, then moves entry 2 into slot 1.
                Array.Copy(ListServers, id+1, servers, id, servers.Length - id);

                SaveServerToFile(servers);                
                _serverData.server = servers;
                // Entries after id move down one place; the server in use goes with them.
                if (id < UseServer) UseServer--;
                else if (id == UseServer) UseServer = -1;
                return true;
            }
            return false;
        }

        public bool RemoveServerByName(string name) => RemoveServerById(GetServerIdByName(name));
    }
}
