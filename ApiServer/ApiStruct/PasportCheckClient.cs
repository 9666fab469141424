namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Server answer to a passport existence check.
    /// </summary>
    public class PasportCheckClient
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// File exist status
        /// </summary>
        public bool Exist { get; set; }

        /// <summary>
        /// Pasport summ for check file on server
        /// </summary>
        public ulong PaspSum {get; set; }
    }
}
