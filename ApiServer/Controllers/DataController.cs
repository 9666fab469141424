/*
 * Serves two POST endpoints, Data/create and Data/check. Each accepts an untyped JSON body, turns
 * it back into text and deserializes it into a typed request. A request whose Status is false gets
 * a reply with Status false and no further work. Otherwise the request is handed to
 * DataOperations, and its result is wrapped in a reply object.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DataClient.Struct;
using DataClient;
using ApiServer.ApiStruct;

namespace ApiServer.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class DataController : ControllerBase
    {
        [HttpPost]
        [Route("create")]
        [DisableRequestSizeLimit]
        public DataCreateClient Create([FromBody] object value)
        {
            // The body is bound as object, so ToString is relied on to give its JSON text; default
            // System.Text.Json options match property names case-sensitively.
            string json = value.ToString();
            var operation = System.Text.Json.JsonSerializer.Deserialize<DataCreateApi>(json);

            if (!operation.Status) return new DataCreateClient() { Status = false };

            if (DataOperations.CreateData(operation.Name, operation.Struct, operation.DateAndTime))
                return new DataCreateClient() { Status = true };

            return new DataCreateClient() { Status = false };
        }

        [HttpPost]
        [Route("check")]
        public DataCheckClient Check([FromBody] object value)
        {
            string json = value.ToString();
            var operation = System.Text.Json.JsonSerializer.Deserialize<DataCheckApi>(json);

            if (!operation.Status) return new DataCheckClient() { Status = false };

            // Exists returns whether the named entry is present and writes its size to the out
            // parameter, which the reply carries as DataSize.
            var exist = DataOperations.Exists(operation.Name, out var dataSize);

            if (exist && dataSize == 0)
                return new DataCheckClient() { Status = true, Exist = true };

            return new DataCheckClient() { Status = true, Exist = exist, DataSize = dataSize };
        }
    }
}
