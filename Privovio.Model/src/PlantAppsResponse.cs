/*
 * Call result: IsError flags failure, and Message and ResponseCode are text.
 */
namespace Privovio.Model
{
    public class PlantAppsResponse
    {
        public bool IsError { get; set; }
        public string Message { get; set; }
        public string ResponseCode { get; set; }
    }
}
