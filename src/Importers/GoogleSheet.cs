/*
 * Downloads the tabs of a Google Sheets spreadsheet and passes each tab's cell rows to a callback.
 * Importer first trades the stored refresh token for an access token at the token endpoint, then
 * reads the spreadsheet's list of tabs. For each tab that passes SheetFilter it fetches a fixed
 * cell range and hands the spreadsheet id, tab title and rows to ProcessSheet, and last it awaits
 * OnImportDone. Every request goes through GetJsonResponse, which waits for the request and
 * deserializes the JSON body with Json.NET. A failure in one tab is logged and the loop moves on;
 * a failure before the loop ends the import and is logged by the public DoImport.
 */
using System;
using System.Threading.Tasks;
using DialogueSystem.Runtime.Importers.Credentials;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace DialogueSystem.Runtime.Importers
{
    public static class GoogleSheet
    {
        public static string VERSION = "v0.24";
        public static string TOKEN_URL = "https://accounts.google.com/o/oauth2/token";
        public static string SHEETS_URL = "https://sheets.googleapis.com/v4/spreadsheets/";

        /// <summary>
        /// Field names match the JSON keys of the token response, since Json.NET maps them by name;
        /// only access_token is read.
        /// </summary>
        private class TokenResponse
        {
            public string access_token;
            public int expires_in;
            public string token_type;
        }

        public class SheetProperties
        {
            public string title;
        }

        /// <summary>
        /// Sheet and SpreadsheetResponse mirror only the part of the spreadsheet metadata JSON the
        /// import reads: each tab's title.
        /// </summary>
        private class Sheet
        {
            public SheetProperties properties;
        }

        private class SpreadsheetResponse
        {
            public Sheet[] sheets;
        }

        private class SpreadsheetRangeResponse
        {
            public string majorDimension;
            public string range;
            /// <summary>
            /// One inner array per row of the fetched range, each cell as a string.
            /// </summary>
            public string[][] values;
        }

        public class Importer
        {
            public Func<Task> OnImportDone = null;

            /// <summary>
            /// The default accepts every tab.
            /// </summary>
            public Func<SheetProperties, bool> SheetFilter = d => true;

            private readonly string _sheetId;

            /// <summary>
            /// Takes the spreadsheet id, the tab title and the tab's rows. When it is null, tabs
            /// are still downloaded but nothing is done with them.
            /// </summary>
            public Action<string, string, string[][]> ProcessSheet;

            private readonly string _clientId;
            private readonly string _clientSecret;
            private readonly string _refreshToken;

            /// <summary>
            /// The credential is read once here, so later changes to the credential object do not
            /// reach this importer.
            /// </summary>
            public Importer(string sheetId, IGoogleSheetCredential credential,
                Action<string, string, string[][]> processSheet)
            {
                _sheetId = sheetId;
                ProcessSheet = processSheet;
                _clientId = credential.GetClientId();
                _clientSecret = credential.GetClientSecret();
                _refreshToken = credential.GetRefreshToken();
            }

            /// <summary>
            /// Exceptions raised inside the import are logged here and not rethrown, so the
            /// returned task completes normally even when the import fails.
            /// </summary>
            public async Task DoImport(bool notification)
            {
                Debug.LogFormat("-- Running importer {0} --", VERSION);
                try
                {
                    await DoImport();
                    Debug.Log("Import was done");
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }

            private async Task DoImport()
            {
                var totalSteps = 2;

                // A refresh_token grant: the client id, the client secret and the refresh token
                // together yield a short-lived access token.
                var form = new WWWForm();
                form.AddField("client_id", _clientId);
                form.AddField("client_secret", _clientSecret);
                form.AddField("refresh_token", _refreshToken);
                form.AddField("grant_type", "refresh_token");

                ReportProgress(1, totalSteps, "Authentication");
                TokenResponse tokenResponse;
                using (var www = UnityWebRequest.Post(TOKEN_URL, form))
                {
                    tokenResponse = await GetJsonResponse<TokenResponse>(www);

                    // Without a token the import stops here, before any sheet is fetched, and
                    // OnImportDone is not called.
                    if (tokenResponse.access_token == null)
                    {
                        Debug.LogWarning("No token in response!");
                        return;
                    }
                }

                ReportProgress(2, totalSteps, "Importing " + _sheetId);

                var sheetReqUrl = SHEETS_URL + _sheetId;
                SpreadsheetResponse sheetResponse;
                using (var www1 = UnityWebRequest.Get(sheetReqUrl))
                {
                    www1.SetRequestHeader("Content-Type", "application/json");
                    // The access token from the first step is sent as a Bearer header on this
                    // request and on every per-tab request below.
                    www1.SetRequestHeader("Authorization", "Bearer " + tokenResponse.access_token);

                    sheetResponse = await GetJsonResponse<SpreadsheetResponse>(www1);

                    Debug.LogFormat("Sheet parsed - {0} sheets", sheetResponse.sheets.Length);
                }

                for (var i = 0; i < sheetResponse.sheets.Length; i++)
                {
                    var sheet = sheetResponse.sheets[i];
                    try
                    {
                        // Filtered-out tabs are skipped before progress is reported, so they make
                        // no request and never reach ProcessSheet.
                        if (!SheetFilter(sheet.properties))
                            continue;

                        // Two setup steps come before the tabs. With three tabs, tab 0 reports
                        // step 2 of 5 and tab 2 reports step 4 of 5.
                        ReportProgress(totalSteps + i, totalSteps + sheetResponse.sheets.Length,
                            "Importing sheet " + sheet.properties.title);
                        Debug.LogFormat("Importing sheet {0}", sheet.properties.title);

                        // The title is percent-escaped and wrapped in single quotes, as A1
                        // notation needs for names with spaces, so "My Sheet" becomes
                        // '/values/'My%20Sheet'!A1:AA10000'. Cells beyond column AA or row 10000
                        // are not fetched.
                        var sheetRangeReqUrl = SHEETS_URL +
                                               _sheetId + "/values/'" + Uri.EscapeDataString(sheet.properties.title) +
                                               "'!A1:AA10000";

                        using (var www2 = UnityWebRequest.Get(sheetRangeReqUrl))
                        {
                            www2.SetRequestHeader("Content-Type", "application/json");
                            www2.SetRequestHeader("Authorization",
                                "Bearer " + tokenResponse.access_token);

                            var sheetData = await GetJsonResponse<SpreadsheetRangeResponse>(www2);
                            Debug.LogFormat("Sheet range '{0}' parsed", sheet.properties.title);

                            // Process the sheet values
                            ProcessSheet?.Invoke(_sheetId, sheet.properties.title, sheetData.values);

                            Debug.LogFormat("Sheet range '{0}' done", sheet.properties.title);
                        }
                    }
                    catch (Exception e)
                    {
                        // Catching inside the loop keeps one bad tab from stopping the rest.
                        Debug.LogError(e);
                    }
                }

                // Runs after every tab has been tried, even when some tabs failed.
                if (OnImportDone != null)
                    await OnImportDone();
            }

            /// <summary>
            /// Starts the request and yields between checks of isDone, so the caller's thread is
            /// not blocked while it waits. A network or HTTP error is thrown with the request's
            /// error text. Otherwise the response text is deserialized into T.
            /// </summary>
            private static async Task<T> GetJsonResponse<T>(UnityWebRequest www)
            {
                www.SendWebRequest();
                while (!www.isDone)
                {
                    await Task.Yield();
                }

                if (www.isNetworkError || www.isHttpError)
                {
                    Debug.Log(www.error);
                    throw new Exception(www.error);
                }

                if (!www.isDone)
                {
                    Debug.LogWarning("Not downloaded sheet yet!");
                    throw new Exception("Not downloaded sheet yet!");
                }

                Debug.Log("Request complete!");
                return JsonConvert.DeserializeObject<T>(www.downloadHandler.text);
            }

            private void ReportProgress(int currentStep, int totalSteps, string description)
            {
            }
        }
    }
}
