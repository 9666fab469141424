using DataClient.Struct;

namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Request body creating a passport record from Pasp.
    /// </summary>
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
