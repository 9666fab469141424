using DataClient.Struct;

namespace ApiServer.ApiStruct
{
    public class PasportCreateApi
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// File pasport is contains file status on client, name, date and time and others information
        /// </summary>
        public Pasport Pasp { get; set; }
    }
}
