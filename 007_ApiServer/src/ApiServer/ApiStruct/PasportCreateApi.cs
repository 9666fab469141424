using DataClient.Struct;

namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Request body creating a passport record from Pasp.
	/// </summary>
	public class PasportCreateApi
	{
		public bool Status { get; set; }
		public Pasport Pasp { get; set; }
	}
}
