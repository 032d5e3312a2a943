/*
 * A Unity asset that stores the three OAuth values the sheet importer needs, filled in through the
 * inspector. Each getter returns its stored value unchanged.
 */
using UnityEngine;

namespace DialogueSystem.Runtime.Importers.Credentials
{
    [CreateAssetMenu(menuName = "GoogleSheetImporter/Credential", fileName = "GoogleSheetCredential",
        order = 0)]
    public class ScriptableGoogleSheetCredential : ScriptableObject, IGoogleSheetCredential
    {
        /// <summary>
        /// All three values start as empty strings, so an asset left unfilled returns empty values
        /// rather than null.
        /// </summary>
        [SerializeField] private string _clientId = string.Empty;
        [SerializeField] private string _clientSecret = string.Empty;
        [SerializeField] private string _refreshToken = string.Empty;

        public string GetClientId()
        {
            return _clientId;
        }

        public string GetClientSecret()
        {
            return _clientSecret;
        }

        public string GetRefreshToken()
        {
            return _refreshToken;
        }
    }
}
