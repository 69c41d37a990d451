/*
 * Fills two leaderboard lists, top 100 by matches won and top 100 by kills, when the screen is
 * shown. Nothing happens if no Leaderboards object is present.
 */
using Beebyte.Obfuscator;
using UnityEngine;

public class MainMenuLeaderboards : MonoBehaviour
{
    public ScrollableList matchesWonLeaderboard;
    public ScrollableList killsLeaderboard;

    [SkipRename]
    public void OnMainMenuScreenShow()
    {
        var lb = FindObjectOfType<Leaderboards>();
        if (lb)
        {
            lb.GetLeaderboard("matches_won", 100, matchesWonLeaderboard);
            lb.GetLeaderboard("kills", 100, killsLeaderboard);
        }
    }
    
    /// <summary>
    /// Reuses the same refresh once that connection is up.
    /// </summary>
    public void OnConnectedToPhoton()
    {
        OnMainMenuScreenShow();
    }
}
