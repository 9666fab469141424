/*
 * Groups a total size, a current size and a three-state progress value.
 */
using System.Windows.Forms;

namespace DataClient.Struct
{
    public class NetStatus
    {
        public enum Status { wait, in_progress, complete };
        public uint fullSize;
        public uint size;
        public Status stat;
    }
}
