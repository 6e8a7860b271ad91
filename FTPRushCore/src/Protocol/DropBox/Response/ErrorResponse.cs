using Newtonsoft.Json;

namespace FTPRushCore.Protocol.DropBox.Response
{
    /// <summary>
    /// Body of an API error (HTTP 409). error_summary names the error's tags from the outside in,
    /// such as "incorrect_offset/.." or, for a finish, "lookup_failed/incorrect_offset/..".
    /// </summary>
    public class ErrorResponse
    {
        public string error_summary { get; set; }
        public ErrorDetail error { get; set; }
    }

    /// <summary>
    /// One level of the error: its tag, the offset the server holds for incorrect_offset, and the
    /// inner error of a finish's lookup_failed.
    /// </summary>
    public class ErrorDetail
    {
        [JsonProperty(PropertyName = ".tag")]
        public string tag { get; set; }
        public long correct_offset { get; set; }
        public ErrorDetail lookup_failed { get; set; }
    }
}
