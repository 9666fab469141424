using System;

namespace ApiServer.ApiStruct
{
    /// <summary>
    /// Request body asking whether a passport record exists.
    /// </summary>
    public class PasportCheckApi
    {
		public bool Status { get; set; }
		public DateTime DateAndTime { get; set; }
		public string Name { get; set; }
	}
}
