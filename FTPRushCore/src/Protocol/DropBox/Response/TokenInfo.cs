/*
 * Receives the OAuth token endpoint's JSON; Json.NET matches these capitalized names to the
 * reply's lowercase fields case-insensitively.
 */
namespace FTPRushCore.Protocol.DropBox.Response
{
    public class TokenInfo
    {
        public string Token_type
        { get; set; }
        public string Expires_in
        { get; set; }

        public string Scope
        { get; set; }

        public string Access_token
        { get; set; }

        public string Refresh_token
        { get; set; }
    }
}
