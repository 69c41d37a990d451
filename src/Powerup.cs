/*
 * Base powerup whose apply hook does nothing and returns false; subclasses override it.
 */
using UnityEngine;

public class Powerup : Modifiable
{
    public virtual bool Master_DoPowerup(GameObject go)
    {
        return false;
    }
}
