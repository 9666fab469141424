using System;

namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Create File request object
    /// </summary>
    public class DataCreateApi
    {
        /// <summary>
        /// The operation status - true when the operation should be executed
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// File, main or base recording(transaport) time
        /// </summary>
        public DateTime DateAndTime { get; set; }

        /// <summary>
        /// File name for record
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// File bytes array of struct of file
        /// </summary>
        public byte[] Struct { get; set; }
    }
}
