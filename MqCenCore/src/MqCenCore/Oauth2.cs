namespace MqCenCore
{
    /// <summary>
    /// The OAuth 2 tokens kept in a configuration item record (AccessToken, RefreshToken,
    /// ExpirationDate).
    /// </summary>
    public class Oauth2
    {
        private readonly int _configurationItemID;
        private readonly MqCensusSessionCore _session;

        public Oauth2(int configurationItemID, MqCensusSessionCore session)
        {
            _configurationItemID = configurationItemID;
            _session = session;
        }
    }
}
