namespace ApiServer.ApiStruct
{
    /// <summary>
    /// API server object for result of check Data exist
    /// </summary>
    public class DataCheckClient
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// File exist status
        /// </summary>
        public bool Exist {  get; set; }

        /// <summary>
        /// Size of file or folder
        /// </summary>
        public ulong DataSize { get; set; }
    }
}
