/*
 * Holds the user name and activation token that SentryError adds as report tags when a user is
 * given.
 */
namespace TorneTor.Sentry
{
    public class SentryUser
    {
        public string userName { get; set; }
        public string activationToken { get; set; }

        public SentryUser(string _activationToken, string _userName)
        {
            activationToken = _activationToken;
            userName = _userName;
        }
    }
}
