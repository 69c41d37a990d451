// Stand-in for Steamworks.NET (Steamworks) and the Heathen Steamworks integration
// (HeathenEngineering.SteamworksIntegration): stand-in, Steam is not running and nothing is owned. The game only
// imports these namespaces (ObjectSerializer.cs, MapSettings.cs, PumpObject.cs) and calls nothing, so each holds one minimal type.
namespace Steamworks {
    public static class SteamAPI {
        public static bool Init() { return false; }
        public static bool IsSteamRunning() { return false; }
    }
}

namespace HeathenEngineering.SteamworksIntegration {
    public static class SteamSettings { }
}
