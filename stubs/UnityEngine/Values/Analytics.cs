// Stand-in for Unity Analytics (UnityEngine.Analytics.Analytics): stand-in, events are accepted and sent nowhere.
using System.Collections.Generic;

namespace UnityEngine.Analytics {
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitReached, TooManyRequests, InvalidData, UnsupportedPlatform }

    public static class Analytics {
        public static AnalyticsResult CustomEvent(string customEventName) => CustomEvent(customEventName, null);
        /// <summary>
        /// Ignores eventData; only a null or empty name fails.
        /// </summary>
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData) =>
            string.IsNullOrEmpty(customEventName) ? AnalyticsResult.InvalidData : AnalyticsResult.Ok;
    }
}
