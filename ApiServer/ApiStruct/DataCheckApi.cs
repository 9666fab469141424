using System;

namespace ApiServer.ApiStruct
{
    /// <summary>
    ///  Clent side object for check Data exist (Headers)
    /// </summary>
    public class DataCheckApi
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// Date and time of file transaport
        /// </summary>
        public DateTime DateAndTime { get; set; }

        /// <summary>
        /// Path to the file to be checked
        /// </summary>
        public string Name { get; set; }
    }
}
