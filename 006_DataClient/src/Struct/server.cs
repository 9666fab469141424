/*
 * A server entry as stored in STPClient's JSON configuration; the three-argument constructor uses
 * the address as the display name.
 */
namespace DataClient.Struct
{
    public struct server
    {
        public string name;
        public string ip;
        public int port;
        public string dir;
        public server(string Ip, int Port, string Dir)
        {
            name = Ip;
            ip = Ip;
            port = Port;
            dir = Dir;
        }
        public server(string Name, string Ip, int Port, string Dir)
        {
            name = Name;
            ip = Ip;
            port = Port;
            dir = Dir;
        }
    }
}
