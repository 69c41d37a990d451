/*
 * Base for player-selection screens, with Back and OK steps and static helpers that add and remove
 * player rows in a ScrollableList.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Beebyte.Obfuscator;

public class SelectPlayers : FlowScreen {
    public SelectGame selectGame;

    protected void Back() {
        this.PlaySoundEvent("Back");
        this.BackScreen();
    }

    public void OK() {
        this.PlaySoundEvent("Plus");
        this.selectGame.StartGame();
    }

    static public void AddPlayerItem( ScrollableList list, Player player ) {
        var rt = list.Add( player.nick, null );
        var item = rt.GetComponent<DraggableItem>();
        // Only bot rows can be removed by the user. The player is stored on the row so the row can
        // be found again by reference.
        item.canRemove = player.IsBot();
        item.OnRemoved.AddListener(OnItemRemoved);
        item.tagObject = player;
    }

    static public void RemovePlayerItem( ScrollableList list, Player player ) {
        foreach( RectTransform item in list.items ) {
            if( item.GetComponent<DraggableItem>().tagObject as Player == player ) {
                // Stops at the first match, which also avoids iterating the list after it has
                // changed.
                list.Remove( item );
                return;
            }
        }
    }

    static public void OnItemRemoved( DraggableItem item ) {
        var it = item.GetComponent<DraggableItem>();
        if( it == null )
            return;
        var player = (Player)it.tagObject;
        if( player && player.IsBot() ) {
        }

        // Clears the UI selection after a removal.
        EventSystem.current.SetSelectedGameObject( null );
    }
}
