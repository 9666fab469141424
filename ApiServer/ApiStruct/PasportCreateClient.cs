namespace ApiServer.ApiStruct
{
    public class PasportCreateClient
    {
        /// <summary>
        /// The status of execution on the API server
        /// </summary>
        public bool Status { get; set; }
    }
}
