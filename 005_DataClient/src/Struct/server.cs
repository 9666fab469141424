/*
 * One entry of the server list. The three-argument constructor sets name to "from_ip", and the
 * four-argument one takes every field from its arguments.
 */
namespace DataClient.Struct
{
    public struct server
    {
        public string name, ip, dir;
        public int port;

        public server(string Ip, int Port, string Dir)
        {
            name = "from_ip";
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
