/// <summary>
/// The game's physics layer numbers. The layer names the code looks up, by number: 8 Gostek,
/// 9 Ground (level geometry and platforms), 10 Items, 11 Bullets, 12 Dead, 13 PropDeath,
/// 14 Attachment, 15 Buildable, 16 Waypoints, 17 BackPlatform (background, GraphicSettings'
/// backgroundLayer 0x20000).
/// </summary>
public enum Layer {
    Platform = 9,
    PropDeath = 13,
    BackPlatform = 17,
}
