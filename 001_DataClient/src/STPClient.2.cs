using System;
using DataClient.Struct;
using Newtonsoft.Json;

namespace DataClient
{
    /// <summary>
    /// Класс для работы с STP-сервером
    /// </summary>
    public partial class STPClient
    {
        private NETClient NETClient { get => _netClient[UseServer]; }
        private NETClient[] _netClient;
        public int UseServer { get; set; }
        // Служебная информация для команд
        public server[] ListServers { get; }
        public server? Server => UseServer == -1 ? null : ((server?)ListServers[UseServer]);
        public bool AddServer(string name, string ip, int port, string dir)
            => Array.Exists(ListServers, (x) => x.name.Equals(name)) ? false : true;

        public bool RemoveServer(int id) => true;
    }
}
