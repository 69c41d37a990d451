/*
 * Applies the global GameplaySettings multipliers to weapons and bullets at the moment they are
 * created. Awake subscribes two handlers on EventAggregator, and OnDestroy removes them. Each
 * handler looks for the relevant component on the event sender and multiplies its tuning fields in
 * place. Since the current values are multiplied, an object that raised its creation event twice
 * would be scaled twice.
 */
using UnityEngine;
using UnityEngine.Assertions;

[DisallowMultipleComponent]
public class WeaponsModifier : Modifiable {
    private void Awake() {
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.OnBulletCreated, OnCreateBullet);
    }

    private void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.OnBulletCreated, OnCreateBullet);
    }

    public void OnCreateGameObject(IGameEvent ev) {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so an
        // event that arrives after destruction does nothing.
        if (this == null) {
            return;
        }

        Weapon weapon = ev.Sender.GetComponent<Weapon>();
        // Only senders that carry a Weapon are changed; other created objects are ignored.
        if (weapon) {
            weapon.muzzleVelocity = weapon.muzzleVelocity * (float)GameplaySettings.instance.muzzleVelocityScale;
            weapon.fireIntervalSecs = weapon.fireIntervalSecs * (float)GameplaySettings.instance.fireIntervalSecsScale;
            weapon.bulletDamage = weapon.bulletDamage * (float)GameplaySettings.instance.bulletDamageScale;
            weapon.bulletForce = weapon.bulletForce * (float)GameplaySettings.instance.bulletForceScale;
            weapon.bulletForceUpwardsPercent = weapon.bulletForceUpwardsPercent * (float)GameplaySettings.instance.bulletForceUpwardsScale;
            weapon.bulletKnockOut = weapon.bulletKnockOut * (float)GameplaySettings.instance.bulletKnockOutScale;
            // Rounds up, so a positive clip count under a positive scale stays at least 1; for
            // example, 5 at scale 0.5 gives 2.5, which becomes 3.
            weapon.clipCount = Mathf.CeilToInt(weapon.clipCount * (float)GameplaySettings.instance.clipCountScale);
            weapon.reloadSecs = weapon.reloadSecs * (float)GameplaySettings.instance.reloadSecsScale;
            weapon.bulletTimeOutSecs *= (float)GameplaySettings.instance.timeOutSecsScale;
            weapon.bulletGravity *= (float)GameplaySettings.instance.gravityScale;
            weapon.bulletDamp *= (float)GameplaySettings.instance.dampScale;
            weapon.bulletKickBack = weapon.bulletKickBack * (float)GameplaySettings.instance.bulletKickBackScale;
            // This flag is copied from the settings rather than scaled.
            weapon.bulletForceOnlyDead = GameplaySettings.instance.bulletForceOnlyDead;
        }
    }

    private void OnCreateBullet(IGameEvent ev) {
        if (this == null) {
            return;
        }

        // Only senders carrying a StandardBullet are changed.
        StandardBullet bullet = ev.Sender.GetComponent<StandardBullet>();
        if (bullet) {
            // The bulletTimeOutSecs setting acts as a multiplier here; a setting of 2 turns a 3
            // second timeout into 6.
            bullet.timeOutSecs *= (float)GameplaySettings.instance.bulletTimeOutSecs;
            bullet.dropAfterDistanceScreenPercent *= (float)GameplaySettings.instance.bulletDropAfterDistanceScreenScale;
            bullet.dropGravityScalePercent *= (float)GameplaySettings.instance.bulletDropGravityScale;
            bullet.dropDampPercent *= (float)GameplaySettings.instance.bulletDropDampScale;
            bullet.damageDropPercent *= (float)GameplaySettings.instance.bulletDamageDropScale;
            bullet.ricochetCoef *= (float)GameplaySettings.instance.bulletRicochetCoefScale;
        }
    }
}
