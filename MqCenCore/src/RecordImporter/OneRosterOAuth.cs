/*
 * Holds the token response that GetAuthenticationToken deserializes; only access_token is read.
 */
namespace RecordImporter
{
    internal class OneRosterOAuth
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
    }
}
