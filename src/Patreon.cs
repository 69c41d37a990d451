/// <summary>
/// The signed-in player's patron pledge, in dollars. Bodies are unlocked by pledge tier (MainMenuPlayer).
/// </summary>
public class Patreon {
    public static Patreon instance;

    public int pledge;
}
