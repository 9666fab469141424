/*
 * Transfer progress read by NETClient.Status: bytes received, expected total and phase.
 */
using System;

namespace DataClient.Struct
{
    public class NetStatus
    {
        public enum Status
        {
            wait,
            in_progress,
            complete
        }
        public UInt32 fullSize;
        public UInt32 size;
        public Status stat;
    }
}
