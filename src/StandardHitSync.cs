/*
 * Applies hits reported by the server to the matching local object: each Hit message is read field
 * by field and passed to that object's StandardHit.ImHit. A leading flag picks the lookup, either
 * a construct constraint by id through ConstructManager or a networked object by id.
 */
using UnityEngine;
using UnityEngine.Events;

public class StandardHitSync : MonoBehaviour
{
    void Awake()
    {
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        switch (eventCode)
        {
            case Net.Events.Hit:
                {
                    // The reads must follow the writer's order exactly: flag, ushort id, damage,
                    // position, local position, direction (two floats each), player id, effect
                    // mask and duration as ints, then the critical flag.
                    Pump.temp.Unpack(data, data.Length);

                    bool em = Pump.temp.ReadBool();
                    ushort emId = Pump.temp.ReadUShort();

                    float damage = Pump.temp.ReadFloat();
                    Vector2 position;
                    position.x = Pump.temp.ReadFloat();
                    position.y = Pump.temp.ReadFloat();
                    Vector2 localPosition;
                    localPosition.x = Pump.temp.ReadFloat();
                    localPosition.y = Pump.temp.ReadFloat();
                    Vector2 direction;
                    direction.x = Pump.temp.ReadFloat();
                    direction.y = Pump.temp.ReadFloat();
                    ushort playerId = Pump.temp.ReadUShort();
                    ImpactEffectMask effect = (ImpactEffectMask)Pump.temp.ReadInt();
                    int duration = Pump.temp.ReadInt();
                    bool isCritical = Pump.temp.ReadBool();

                    // With the flag set, the id names a constraint and the hit goes to that
                    // constraint's body; with no ConstructManager present, the hit is dropped
                    // without a warning.
                    if(em)
                    {
                        if (ConstructManager.instance)
                        {
                            Constraint input = ConstructUtils.GetConstraint(ConstructManager.instance.constraints, emId);
                            if (input != null)
                            {
                                input.body.GetComponent<StandardHit>().ImHit(damage, position, localPosition, direction, playerId, effect, duration, isCritical);
                            }
                            else
                            {
                                Debug.LogWarning("StandardHitSync: Constraint not found " + emId);
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the id is a network object id; an unknown id is logged and
                        // skipped.
                        GameObject go = NetworkObject.GetGameObjectFromId(emId);
                        if (go != null)
                        {
                            go.GetComponent<StandardHit>().ImHit(damage, position, localPosition, direction, playerId, effect, duration, isCritical);
                        }
                        else
                        {
                            Debug.LogWarning("StandardHitSync: Id not found " + emId);
                        }
                    }

                }
                break;
        }
    }
}
