using System;

namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Request body creating a data record with its raw content.
	/// </summary>
	public class DataCreateApi
	{
		public bool Status {get; set;}
		public DateTime DateAndTime { get;set; }
		public string Name { get;set; }
		public Byte[] Struct { get; set;}

	}
}
