namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Server answer to a passport create request.
    /// </summary>
    public class PasportCreateClient
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }
    }
}
