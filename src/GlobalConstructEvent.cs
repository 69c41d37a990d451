/*
 * A game event carrying a constraint alongside the sender held by BaseGameEvent.
 */
using UnityEngine;

public class GlobalConstructEvent : BaseGameEvent
{
    public Constraint Con { get; private set; }

    public GlobalConstructEvent(GameObject sender, Constraint con) : base (sender)
    {
        Con = con;
    }

    private GlobalConstructEvent()
    {

    }
}
