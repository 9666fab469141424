/*
 * Keeps a list of data servers in a JSON configuration file and builds cycle and analog series for
 * one vdp from monthly downloads made through a NETClient. The constructor's argument picks the
 * configuration file and is also the index of the server in use. GetTechCyclesList filters each
 * month's cycle records to a time range. GetAnalogsList uses those cycles as windows, groups the
 * 40 sample bytes per cycle into configured channels, and caches the channel configuration per
 * vdp.
 */
using DataClient.Struct;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace DataClient
{
    public class STPClient
    {
        public int UseServer { get => useServer; set => useServer = value; }
        /// <summary>
        /// Returns a copy, so changing it does not change the stored list.
        /// </summary>
        public server[] ListServers { get => listServers.ToArray(); }
        /// <summary>
        /// Null when UseServer is -1; an index past the end of the list throws.
        /// </summary>
        public server? Server { get => useServer != -1 ? listServers[useServer] : (server?)null; }

        private NETClient client;
        private List<server> listServers = new List<server>();
        private int useServer = 0;
        // The configuration file this client reads and saves its servers to.
        private string conf;
#nullable enable
        /// <summary>
        /// Analog configuration per vdp, loaded from the conf directory the first time
        /// GetAnalogsList needs it and kept for the client's lifetime.
        /// </summary>
        Dictionary<int, ConfAnalog[]>? analogConf = null;

        public STPClient(int UseServer = 1)
        {
            useServer = UseServer;
            Configure();
            client = new NETClient();
        }

        private void Configure()
        {
            // An argument of 1 selects stp_client_2.conf and any other value selects
            // stp_client_264.conf, both relative to the working directory; a missing file makes
            // the constructor throw.
            if (useServer == 1)
                conf = "stp_client_2.conf";
            else
                conf = "stp_client_264.conf";
            using StreamReader file = new StreamReader(conf);
            var js = file.ReadToEnd();
            listServers = JsonConvert.DeserializeObject<List<server>>(js);
        }

        public bool AddServer(string name, string ip, int port, string dir)
        {
            // A numeric string or a resolvable name passes; for a name that cannot be resolved,
            // Dns.GetHostAddresses throws rather than returning an empty array.
            if (!int.TryParse(ip, out int _) && Dns.GetHostAddresses(ip).Length == 0)
                return false;
            listServers.Add(new server(name, ip, port, dir));
            var js = JsonConvert.SerializeObject(listServers);
            File.WriteAllText(conf, js);
            return true;
        }

        public bool RemoveServer(int id)
        {
            if (id == useServer)
                return false;
            try
            {
                // An index outside the list throws here, so the method returns false and leaves
                // the file untouched.
                listServers.RemoveAt(id);
            }
            catch (Exception e) { return false; }
            File.WriteAllText(conf, JsonConvert.SerializeObject(listServers));
            // Entries after id move down one place; the server in use goes with them.
            if (id < useServer)
                useServer--;
            return true;
        }

        public TechCycle[]? GetTechCyclesList(int vdp, DateTime tS, DateTime tE)
        {

            var streamArr = new List<Byte>();
            // Every month from tS's to tE's, whatever their days.
            for (var dt = tS; dt.Year * 12 + dt.Month <= tE.Year * 12 + tE.Month; dt = dt.AddMonths(1))
            {
                // vdp is sent as both index and vdp. dt keeps tS's day of month, clamped by
                // AddMonths, and that day is what goes into the request.
                byte[] byteData = client.Full_Download(dt, vdp, vdp);
                if (byteData == null) continue;

                UInt32 size = BitConverter.ToUInt32(byteData, 0);
                byte[] cuttedArr = byteData.GetSubArray(4 + 8, (int)size * 5);

                for (int i = 0; i < size; i++)
                {
                    var startByte = DateTimeConverter.GetDateTimeFromBytes(cuttedArr.GetSubArray(8, i * 5, 4));
                    if (startByte >= tS && startByte <= tE)
                    {
                        streamArr.AddRange(cuttedArr.GetSubArray(i * 5, 5));
                    }
                }
            }
            return ByteConverter.BytesToTechcycles(streamArr.ToArray());
        }

        public (ConfAnalog, Analog[])[]? GetAnalogsList(int vdp, DateTime tS, DateTime tE, int[] idA = null)
        {
            var slices = GetTechCyclesList(vdp, tS, tE);
            if (slices == null)
                return null;
            var listAnalog = new List<(ConfAnalog, List<Analog>)>();
            if (analogConf == null || !analogConf.ContainsKey(vdp))
            {
                if (analogConf == null)
                    analogConf = Configuration.InitAnalogList("conf", new int[] { vdp });
                else
                    analogConf.Add(vdp, Configuration.InitAnalogVdp("conf", vdp));
            }

            var conf = analogConf[vdp];
            for (var dt = tS; dt.Year * 12 + dt.Month <= tE.Year * 12 + tE.Month; dt = dt.AddMonths(1))
            {
                byte[] byteData = client.Full_Download(dt, vdp, vdp);
                if (byteData == null) continue;
                // Sample times are dt plus each cycle start's time of day, so they carry dt's date
                // and time, not the cycle's own date.
                var result = ByteConverter.BytesToTimeLine(byteData, dt);
                for (var i = 0; i < 40; i++)
                {
                    // A sample is kept when it falls inside some cycle's window, which opens at
                    // the cycle start and lasts 5 × (0.1 + the operation's GetHashCode()) seconds;
                    // its value is byte i of the sample block.
                    Analog[] analog =
                        result.Where(d => slices.Count(s => s.start <= d.Item1 && s.start.AddSeconds(5 * (0.1 + s.Operation.GetHashCode())) > d.Item1) > 0)
                            .Select(f => new Analog
                            {
                                date = f.Item1,
                                value = f.Item2[i]
                            })
                            .Where(q => (int?)q.value is not null)
                            .ToArray();
                    var lnc = listAnalog.Count;
                    var appended = false;
                    for (int c = 0; c < lnc; c++)
                    {
                        var lis = listAnalog[c];
                        // An entry matches when the last of its byteId values equals i; i then
                        // skips the rest of that channel's bytes.
                        if (lis.Item1.byteId[lis.Item1.byteId.Length - 1] == i)
                        {
                            listAnalog[c].Item2.AddRange(analog);
                            i += lis.Item1.byteId.Length - 1;
                            appended = true;
                        }
                    }
                    // An analog already in the list (an earlier month) only gets more values.
                    if (appended)
                        continue;
                    if (conf[i] is null)
                        continue;
                    // Placeholder entries from Configuration carry this name and produce no
                    // channel.
                    if (conf[i].name == "Не определено")
                        continue;
                    listAnalog.Add((conf[i], new List<Analog>(analog)));
                    // A channel that spans several bytes uses them all: with byteId {4, 5}, byte 5
                    // is not read as a channel of its own.
                    if (conf[i].byteId.Length > 1)
                        i += conf[i].byteId.Length - 1;

                }
            }
            return listAnalog.Select(f => (f.Item1, f.Item2.ToArray())).ToArray();
        }
#nullable disable
    }
}
