namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Server answer to a data existence check.
	/// </summary>
	public class DataCheckClient
	{
		public bool Status { get; set; }
		public bool Exist {get; set;}
		public ulong DataSize {get; set;}
	}
}
