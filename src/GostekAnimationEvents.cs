/*
 * Receives animation events from the model's clips and turns them into weapon reload callbacks,
 * footstep, climbing, jump and cigar sounds, and mouth smoke. Weapon and movement components are
 * looked up on the root transform, so the model must sit under the character.
 */
using UnityEngine;

public class GostekAnimationEvents : MonoBehaviour
{
    public Transform mouth;
    public GameObject mouthSmokePrefab;

    private GostekWeapon gostekWeapon;

    [Beebyte.Obfuscator.SkipRename]
    private float lastStepSoundTime;

    private void Start()
    {
        gostekWeapon = transform.root.GetComponent<GostekWeapon>();
    }

    /// <summary>
    /// Each weapon event is ignored while no weapon is held.
    /// </summary>
    [Beebyte.Obfuscator.SkipRename]
    private void WeaponClipOutStart()
    {
        if (gostekWeapon.weapon)
            gostekWeapon.weapon.ClipOutStart();
    }

    [Beebyte.Obfuscator.SkipRename]
    private void WeaponClipInStart()
    {
        if (gostekWeapon.weapon)
            gostekWeapon.weapon.ClipInStart();
    }

    [Beebyte.Obfuscator.SkipRename]
    private void WeaponBulletIn()
    {
        if (gostekWeapon.weapon)
            gostekWeapon.weapon.BulletInStart();
    }

    [Beebyte.Obfuscator.SkipRename]
    private void WeaponChanged()
    {
    }

    private void StepSound()
    {
        // Steps closer than 0.1 s apart are dropped; the stamp updates only when a sound actually
        // plays.
        if (Time.time - lastStepSoundTime > 0.1f)
        {
            GostekMovement movement = transform.root.GetComponent<GostekMovement>();
            if (movement && movement.v.grounded)
            {
                UberAudio.AudioManager.Instance.Play("Stone:Step", gameObject, true);
                lastStepSoundTime = Time.time;
            }
            else
            {
                // Off the ground, climbing faster than 2 plays a climb sound instead.
                if (movement && movement.v.climbing && movement.v.velMag > 2)
                {
                    UberAudio.AudioManager.Instance.Play("Wood:Climb", gameObject, true);
                    lastStepSoundTime = Time.time;
                }
            }
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    private void JumpSound()
    {
        GostekMovement movement = transform.root.GetComponent<GostekMovement>();
        // Ignored unless a jump began within the last 0.5 s.
        if (movement && Time.time - movement.v.jumpTime < 0.5f)
        {
            UberAudio.AudioManager.Instance.Play("Gostek:Jump", gameObject, true);
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    private void SmokePuff()
    {
        if (mouthSmokePrefab)
            Destroy(Instantiate(mouthSmokePrefab, mouth), 5);
    }

    [Beebyte.Obfuscator.SkipRename]
    private void CigarSmokingSound()
    {
        UberAudio.AudioManager.Instance.Play("Cigar Smoking", gameObject, true);
    }
}
