using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Diagnostics;
using DataClient.Struct;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DataClient
{
    /// <summary>
    /// Класс для работы с клиентом получения архивных данных
    /// </summary>
    public class NETClient
    {
        // Коды команд от клиента к серверу.
        public enum Code : uint
        {
            version = 0,
            download = 2,             // скачать файл с указанной даты
            pasp_download = 4,        // скачать комментарий для файла
            server_time = 8,          // получить текущее время сервера
            keep_alive = 11,          // проверка связи
            download_nh = 21,         // скачать файл с ограничением скорости
            dir_browse = 23,          // получить листинг папки
            by_name = 4294967295,     // найти файл и вернуть его результат

            TCP_COM_FILE_LIST = 1,    // получить листинг папки
            TCP_COM_PASP_BROWSE = 3,  // получить листинг файлов с паспортами
            TCP_COM_PASP_FIND = 5,          // найти файл и вернуть его паспорт
            TCP_COM_PROG_LIST = 6,          // получить листинг программ
            TCP_COM_PROG_DOWNLOAD = 7,      // скачать файл программы с указанным именем
            TCP_COM_DOWNLOAD_USOV = 9,      // скачать файл с указанной даты для УСОВ
            TCP_COM_SLIT_HISTORY = 10,      // скачать диаграмму за время плавки, начиная с указанной даты (можно использовать для выделения заливок)
            TCP_COM_VDP_CYCLE = 12,         // получить цикл ТБ на указанной печи
            TCP_COM_VDP_ACTIVE = 13,        // выбор файла ТБ,который являетсает активным в данный момент.
            TCP_COM_VDP_LAST_CYCLE = 14,    // последний цикл на печи.
            TCP_COM_RMT_WATCHDOG = 15,      // Включает или выключает работу с сервером, если сервер не получает процесса этой команды, то считается ошибка и он перезагружается
            TCP_COM_SET_RMT_WATCHDOG = 16,      // встановити дату
            TCP_COM_PRINT_JOB = 17,          // отдать распечатку
            TCP_COM_PASP_FIND2 = 18,          // найти файл и вернуть его паспорт
            TCP_COM_PASP_BROWSE2 = 19,          // получить листинг файлов с паспортами
            TCP_COM_ARCH_HISTORY = 20,      // дорослит для ТВЭЛов
            TCP_COM_DOWNLOAD_USOV_NH = 22,  // скачать файл с указанной даты для УСОВ
            TCP_COM_VDP_SIM_MED = 24,       // выбор файла ТБ,который являетсает активным в данный момент.
            TCP_COM_VDP_FLAGS = 25,         // выбор файла ТБ,который являетсает активным в данный момент.
            TCP_COM_USER_FLAGS = 26,        // "Флаги пользовательских ошибок.(номер)"
            TCP_COM_USER_MOTD = 27,         // "Message of the day.Получить строку хэлп - сообщения,высвечиваемого в строке состояния главного окна SM.exe"
            TCP_COM_USER_MAIL = 28,         // N/A
            TCP_COM_DOWNLOAD_TVSO = 29,
            TCP_COM_PASP_DOWNLOAD_TVSO = 30,
            TCP_COM_PASP_FIND_TVSO = 31,
            TCP_COM_PASP_BROWSE_TVSO = 32,
            TCP_COM_KORPUS_CYCLE = 33,
            TCP_COM_KORPUS_LAST_CYCLE = 34,
            TCP_COM_DOWNLOAD_FDAN = 35,
            TCP_COM_CLIENT_VERSION = 36,
            TCP_COM_MEASURE_ID = 37,
            TCP_COM_READ_VDP_CONFIG = 38,       //  новая команда чтения *.conf файлов
            TCP_COM_WRITE_VDP_CONFIG = 39,      //  новая команда записи *.conf файлов
            TCP_COM_READ_TVSO_CONFIG = 40,      //  новая команда чтения *.tconf файлов
            TCP_COM_DELETE_VDP_CONFIG = 41,     //  новая команда удаления *.conf файлов
            TCP_COM_GET_PLAV_PERSONAL = 42,     //  новая команда получение из дерева плавок привязанных для определенного пользователя
            TCP_COM_GET_SERVER_INFO = 43,       //  новая команда получения серверной информации c номером версии
            TCP_COM_CTRL_SPLIT = 44,            //  новая команда разделения плавок по фильтру
            TCP_COM_CTRL_SET_TIME = 45,         //  новая команда задания времени начала и окончания плавки по фильтру
            TCP_COM_CTRL_END_TC = 46,			// 	новая команда окончательного удаления плавки
            TCP_COM_CTRL_REMOVE = 47,			// 	новая команда удаления плавки
            TCP_COM_CTRL_SPOOL = 48,			// 	новая команда листинга дерева
            TCP_COM_SAVE_PASPORT = 49,			// 	новая команда для сохранения /добавленя паспорта на плавку
            TCP_COM_SAVE_PASPORT_90 = 50,		// 	новая команда 2015 для сохранения/добавленя паспорта на плавку 
            TCP_COM_FIND_TIME_BUGS = 51,        //  новая команда поиска баговых плавок в обработке
            TCP_COM_UPDATE_PASPORT = 52,		// команда обновления паспорта загрузкой файла
            TCP_COM_GET_PASP_BY_ID = 53,		// команда получения паспорта по ID =69 с 90 датой
            TCP_COM_FIND_PASP_BY_TEMP = 54,		// команда выполняющая поиск плавок в дереве по сечению и входному значению из паспортных данных 
            TCP_COM_GET_SPLAV_LIST = 55,		// команда выполняющая поиск плавок в дереве по сечению и входному значению из паспортных данных  и отдающая только список сплавов
            TCP_COM_GET_FIELD_VAL_LIST = 56,   // команда выполняющая поиск плавок в дереве по сечению и входному значению из паспортных данных  и отдающая только список сплавов
            TCP_COM_GET_PLAV_LIST_FORM = 57,	// команда которая распечатывает свидетельство 
            TCP_COM_GET_PASP_BY_PRIV = 58,		// команда которая отдает список плавок по сечению и сплаву из PoolData
            TCP_COM_PRINT_JOB_2 = 59,		// команда которая распечатывает заявку (выдачи) 
            TCP_COM_GET_PASP_BY_NAME = 60,	    // команда по номеру получить плавку
            TCP_COM_GET_PASP_BY_ID_90 = 61,	    // команда по номеру получить плавку
            TCP_COM_FIND_PASP_BY_TEMP_90 = 62,	// команда выполняющая поиск плавок в дереве по сечению и входному значению из паспортных данных 
            TCP_COM_GET_PASP_BY_PRIV_90 = 63,
            TCP_COM_GET_PASP_BY_NAME_90 = 64,
            TCP_COM_GET_PLAV_LIST_FORM_90 = 65,
            TCP_COM_CTRL_SPLIT_DB = 66,		// команда изменения плавки ремонта (при смене сплава)
            TCP_COM_CTRL_SET_TIME_DB = 67,	// команда изменения плавки ремонта (при смене сплава)
            TCP_COM_CTRL_REMOVE_DB = 68,	// команда изменения плавки ремонта (при смене сплава)
            TCP_COM_UPDATE_STAT = 69,	    // команда обновления статистики  
            TCP_COM_GET_CUR_PARAMS_ARR = 70,	// получить текущие показания
            TCP_COM_GET_CUR_PARAMS = 71,		// для 6-ти печного режима
            TCP_COM_GET_CUR_PARAMS_ARR_5 = 72,	// получить текущие показания 5 печи
            TCP_COM_GET_CUR_PARAMS_5 = 73,		// для 6-ти печного режима
            TCP_COM_FIX_DB_CYCLE = 74,			// для 6-ти печного режима   
        }

        // Code pages 866 and 1251 (here and in Pasport) come from the code-pages provider.
        static NETClient() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // External properties.
        public double Status => (double)Download_NH_Data.size / Download_NH_Data.fullSize;
        public string Ip { get; set; }
        public int Port { get; set; }
        public int RetryCount { get; set; }
        public double RetryInterval { get; set; }

        // Internal properties.
        private Socket socket { get; set; }
        private NetStatus Download_NH_Data { get; set; }
        private uint BreakDuration { get; set; } = 0;

        // Interfaces of Network work with ECS.
        public byte[] CreateCode(uint code, string val = null, byte[] prefix = null, byte[] postfix = null)
        {
            var bytes = prefix ?? new byte[0];
            bytes = bytes.Concat(BitConverter.GetBytes(code)).ToArray();
            if (val != null) bytes = bytes.Concat(Encoding.GetEncoding(866).GetBytes(val)).ToArray();
            if (postfix != null) bytes = bytes.Concat(postfix).ToArray();
            return bytes;
        }

        public bool Connect()
        {
            // A closed socket, or one whose connect failed, can't connect again: each try takes a new one.
            for (int i = 0; !Connected() && i <= RetryCount; i++)
            {
                socket?.Close();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try { socket.Connect(Ip, Port); } catch { if (i < RetryCount) System.Threading.Thread.Sleep((int)(RetryInterval * 1000)); }
            }
            return Connected();
        }

        public bool Connected() => socket != null && socket.Connected;

        public void Close() => socket.Close();

        // Из-за того, что в ЕСС передаётся число, то есть использование длины для работы не рентабельно.
        public bool SendBytes(byte[] send) => socket.Send(send) == send.Length;

        public byte[] ReceiveBytes()
        {
            var buff = new byte[0x100000];
            var n = socket.Receive(buff);
            // The reply has no length: the segments that follow within 100 ms belong to it.
            while (n < buff.Length && socket.Poll(100000, SelectMode.SelectRead) && socket.Available > 0)
                n += socket.Receive(buff, n, buff.Length - n, SocketFlags.None);
            return buff.AsSpan(0, n).ToArray();
        }
        // Если нету ограничения, то передаётся число с длиной.
        public byte[] ReceiveBytes(uint size)
        {
            var bytes = new List<byte>();
            var stop = Stopwatch.StartNew();
            var oldSize = 0;
            while (bytes.Count < size && (stop.ElapsedMilliseconds < 3000 || bytes.Count != 0))
            {
                if (oldSize != bytes.Count) stop.Restart();
                oldSize = bytes.Count;
                var n = (int)Math.Min(0x100000, size - (uint)bytes.Count);
                var buff = new byte[n];
                var i = socket.Receive(buff);
                if (i == 0) break;
                bytes.AddRange(buff.AsSpan(0, i).ToArray());
            }
            return bytes.ToArray();
        }

        public byte[] Full_Download_NH(DateTime date, int vdp, int idx)
        {
            if (!SendBytes(CreateCode((uint)Code.download_nh,
                $",{((DateTimeOffset)date).ToUnixTimeSeconds()},{idx},{vdp - 1},{BreakDuration}")))
                throw new Exception("Can't send request");
            var head = ReceiveBytes(256);
            try
            {
                if (head.Length < 256) return new byte[0];
                var len = BitConverter.ToUInt32(head);
                Download_NH_Data = new NetStatus()
                {
                    fullSize = len,
                    stat = NetStatus.Status.in_progress,
                    size = 256
                };
                return new[] { head, ReceiveBytes(len) }.SelectMany(x => x).ToArray();
            }
            catch { }
            finally { Download_NH_Data = new NetStatus() { stat = NetStatus.Status.complete }; }
            return new byte[0];
        }

        public byte[] Full_Download(DateTime date, int vdp, int idx)
        {
            if (!SendBytes(CreateCode((uint)Code.download,
                $",{((DateTimeOffset)date).ToUnixTimeSeconds()},{idx},{vdp - 1}")))
                throw new Exception("Can't send request");
            var head = ReceiveBytes(256);
            if (head.Length < 256) return new byte[0];
            try
            {
                var len = BitConverter.ToUInt32(head);
                return new[] { head, ReceiveBytes(len) }.SelectMany(x => x).ToArray();
            }
            catch { }
            return new byte[0];
        }

        public byte[] Full_By_Name(string val)
        {
            if (!SendBytes(CreateCode((uint)Code.by_name, val.Split(@"\")[^1])))
                throw new Exception("Can't send request");
            var head = ReceiveBytes(32);
            if (head.Length < 32) return new byte[0];
            try
            {
                var len = BitConverter.ToUInt32(head);
                return new[] { head, ReceiveBytes(len) }.SelectMany(x => x).ToArray();
            }
            catch { }
            return new byte[0];
        }

        public string[] Full_Dir_Browse(string dir = "")
        {
            if (!SendBytes(CreateCode((uint)Code.dir_browse, dir)))
                throw new Exception("Can't send request");
            return Encoding.GetEncoding(866).GetString(ReceiveBytes()).Split(',').Where(x => x.Length > 1).ToArray();
        }

        public DateTime Full_Server_Time()
        {
            if (!SendBytes(CreateCode((uint)Code.server_time)))
                throw new Exception("Can't send request");
            var sec = BitConverter.ToInt64(ReceiveBytes());
            return DateTimeOffset.FromUnixTimeSeconds(sec).DateTime;
        }

        public string Full_Version()
        {
            if (!SendBytes(CreateCode((uint)Code.version)))
                throw new Exception("Can't send request");
            return Encoding.GetEncoding(866).GetString(ReceiveBytes());
        }

        public void Full_Keep_Alive()
        {
            if (!SendBytes(CreateCode((uint)Code.keep_alive)))
                throw new Exception("Can't send request");
        }

        public Struct.Pasport Full_Pasp_Download(string file)
        {
            if (!SendBytes(CreateCode((uint)Code.pasp_download, file)))
                throw new Exception("Can't send request");
            var head = ReceiveBytes(256);
            try
            {
                if (head.Length < 256) return new Pasport();
                var len = BitConverter.ToUInt32(head);
                return Pasport.CreatePasport(head.Concat(ReceiveBytes(len)).ToArray());
            }
            catch { }
            return new Pasport();
        }

        // Calls of ApiServer, at API_SERVER (default http://localhost:5000), with the bodies of
        // its ApiStruct classes; each answers whether the server did it, or found it.
        private static readonly HttpClient api = new HttpClient() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("API_SERVER") ?? "http://localhost:5000") };

        private static async Task<JsonElement> Post(string route, object body)
        {
            var response = await api.PostAsync(route, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        public async Task<bool> IsDataContain(string name)
        {
            var answer = await Post("Data/check", new { Status = true, DateAndTime = DateTime.Now, Name = name });
            return answer.GetProperty("status").GetBoolean() && answer.GetProperty("exist").GetBoolean();
        }

        public async Task<bool> CreateData(string name)
        {
            var answer = await Post("Data/create", new { Status = true, DateAndTime = DateTime.Now, Name = name, Struct = File.ReadAllBytes(name) });
            return answer.GetProperty("status").GetBoolean();
        }

        public async Task<bool> CheckPasport(string name)
        {
            var answer = await Post("Pasport/check", new { Status = true, DateAndTime = DateTime.Now, Name = name });
            return answer.GetProperty("status").GetBoolean() && answer.GetProperty("exist").GetBoolean();
        }

        public async Task<bool> CreatePasport(Pasport pasport)
        {
            var answer = await Post("Pasport/create", new { Status = true, Pasp = pasport });
            return answer.GetProperty("status").GetBoolean();
        }
    }

}
