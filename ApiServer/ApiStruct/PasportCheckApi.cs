using System;

namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Request body asking whether a passport record exists.
    /// </summary>
    public class PasportCheckApi
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// File, main or base recording(transaport) time
        /// </summary>
        public DateTime DateAndTime { get; set; }

        /// <summary>
        /// Recording name
        /// </summary>
        public string Name { get; set; }
    }
}
