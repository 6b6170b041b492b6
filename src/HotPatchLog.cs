using System;
using UnityEngine;

namespace HotPatch
{
    public static class HotPatchLog
    {
        const string Prefix = "[HotPatch] ";

        public static void Info(string message) => Debug.Log(Prefix + message);
        public static void Warning(string message) => Debug.LogWarning(Prefix + message);

        /// <summary>
        /// Leaves out user info and the query, where a signed CDN URL carries its token.
        /// </summary>
        public static string SafeUrl(Uri uri) => uri?.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
    }
}
