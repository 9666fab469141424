namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Server answer to a passport existence check.
	/// </summary>
	public class PasportCheckClient
	{
		public bool Status { get; set; }
		public bool Exist { get; set; }
		public ulong PaspSum { get; set; }
	}
}
