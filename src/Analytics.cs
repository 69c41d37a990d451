/*
 * Static wrappers that send Unity Analytics custom events under the name passed in.
 * ReportScreenVisit and ReportScreenVisitCustom use the screen name itself as the event name, and
 * Data builds the one-entry payloads that the other methods accept.
 */
using UnityEngine;
using UnityEngine.Analytics;
using System.Collections.Generic;

public class Analytics : MonoBehaviour {
    public static void GameStart() {
        UnityEngine.Analytics.Analytics.CustomEvent("Game Start");
    }

    public static void ReportScreenVisit(string screenName, string currentScreenName = null) {
        var customEvent = screenName;
        // The payload is null unless a previous screen name was given; in that case it holds a
        // single "from_screen" entry.
        Dictionary<string, object> data =currentScreenName==null?null: new Dictionary<string, object>{{"from_screen", currentScreenName}};
        UnityEngine.Analytics.Analytics.CustomEvent(customEvent, data);
    }
    
    public static void ReportScreenVisitCustom(string screenName, Dictionary<string, object> data) {
        var customEvent = screenName;
        UnityEngine.Analytics.Analytics.CustomEvent(customEvent, data);
    }

    public static void Custom(string name, Dictionary<string, object> data = null) {
        UnityEngine.Analytics.Analytics.CustomEvent(name, data);
    }

    public static Dictionary<string, object> Data(string str, object obj) {
        return new Dictionary<string, object>{{str, obj}};
    }
}
