/*
 * Response for the data create endpoint; Status reports whether storing succeeded.
 */
namespace ApiServer.ApiStruct
{
    public class DataCreateClient
    {
        public bool Status { get; set; }
    }
}
