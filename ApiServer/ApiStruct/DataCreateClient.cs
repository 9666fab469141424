namespace ApiServer.ApiStruct
{
    public class DataCreateClient
    {
        public bool Status { get; set; }
    }
}
