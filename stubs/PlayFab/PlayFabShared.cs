// Stand-in for the PlayFab SDK's settings, errors and JSON object (PlayFab, PlayFab.Json): stand-in.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace PlayFab {
    public static class PlayFabSettings {
        public static string TitleId;

        // A stable id for this machine and user.
        public static string DeviceUniqueIdentifier {
            get {
                byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
    }

    public enum PlayFabErrorCode {
        Unknown, InvalidParams, NotAuthenticated, AccountNotFound, InvalidEmailOrPassword, InvalidEmailAddress,
        InvalidPassword, InvalidUsername, EmailAddressNotAvailable, UsernameNotAvailable, NameNotAvailable,
        InvalidSessionTicket
    }

    public class PlayFabError {
        public string ApiEndpoint;
        public PlayFabErrorCode Error;
        public string ErrorMessage;
        public Dictionary<string, List<string>> ErrorDetails;

        public string GenerateErrorReport() {
            StringBuilder report = new StringBuilder();
            if (ApiEndpoint != null) report.Append(ApiEndpoint).Append(": ");
            report.Append(ErrorMessage);
            if (ErrorDetails != null) {
                foreach (KeyValuePair<string, List<string>> detail in ErrorDetails)
                    foreach (string message in detail.Value)
                        report.Append("\n").Append(detail.Key).Append(": ").Append(message);
            }
            return report.ToString();
        }
    }
}

namespace PlayFab.Json {
    // A JSON object as PlayFab's JSON reader yields it: a dictionary of values (JsonObject, List<object>, string,
    // long, double, bool or null).
    public class JsonObject : Dictionary<string, object> { }
}
