/// <summary>
/// The signed-in player's patron pledge, in dollars. Bodies are unlocked by pledge tier (MainMenuPlayer).
/// No patron service is reached here, so the one instance keeps no pledge.
/// </summary>
public class Patreon {
    public static Patreon instance = new Patreon();

    public int pledge;
}
