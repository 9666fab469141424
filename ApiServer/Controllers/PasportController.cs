/*
 * Serves Pasport/create and Pasport/check, following the same pattern as the data endpoints: the
 * raw JSON body is turned into text, deserialized into a typed request, and refused with Status
 * false when the request's Status is false. Creation stores the supplied Pasport through
 * PasportOperations. Checking looks up a pasport by name and returns its sum.
 */
using System.Buffers.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DataClient.Struct;
using DataClient;
using ApiServer.ApiStruct;

namespace ApiServer.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class PasportController : ControllerBase
    {
        [HttpPost]
        [Route("create")]
        public PasportCreateClient Create([FromBody] object value)
        {
            string json = value.ToString();
            var operation = System.Text.Json.JsonSerializer.Deserialize<PasportCreateApi>(json);

            if (!operation.Status) return new PasportCreateClient() { Status = false };

            var result = PasportOperations.CreatePasport(operation.Pasp);
            return new PasportCreateClient() { Status = result };
        }

        [HttpPost]
        [Route("check")]
        public PasportCheckClient Check([FromBody] object value)
        {
            string json = value.ToString();
            var operation = System.Text.Json.JsonSerializer.Deserialize<PasportCheckApi>(json);

            if (!operation.Status) return new PasportCheckClient() { Status = false };

            // When no pasport is found, Status stays true and only Exist is false, so PaspSum
            // keeps its default of 0.
            if (!PasportOperations.PasportExists(operation.Name, out var paspSumm))
                return new PasportCheckClient() { Status = true, Exist = false };

            return new PasportCheckClient() { Status = true, Exist = true, PaspSum = paspSumm };
        }
    }
}
