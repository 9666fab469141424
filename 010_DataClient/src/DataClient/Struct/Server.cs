/*
 * Holds one server entry: a name, an IP address, a port and a directory. The three-argument
 * constructor names the entry "default".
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

            name = "default";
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
