/*
 * Gives the client ID, secret and refresh token for Google Sheets OAuth access.
 */
namespace DialogueSystem.Runtime.Importers.Credentials
{
    public interface IGoogleSheetCredential
    {
        string GetClientId();
        string GetClientSecret();
        string GetRefreshToken();
    }
}
