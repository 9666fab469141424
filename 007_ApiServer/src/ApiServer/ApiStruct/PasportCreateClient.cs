namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Server answer to a passport create request.
	/// </summary>
	public class PasportCreateClient
	{
		public bool Status { get; set; }
	}
}
