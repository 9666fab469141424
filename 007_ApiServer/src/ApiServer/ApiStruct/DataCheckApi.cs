using System;

namespace ApiServer.ApiStruct
{
	/// <summary>
	/// Request body asking whether a data record exists.
	/// </summary>
	public class DataCheckApi
	{
		public bool Status { get; set;}
		public DateTime DateAndTime { get;set; }
		public string Name { get;set; }

	}
}
