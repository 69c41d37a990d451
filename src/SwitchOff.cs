/*
 * Moves its object to the origin and deactivates it after afterSecs seconds of being enabled;
 * OnEnable restarts the count, and a value of zero or less turns the timer off.
 */
using UnityEngine;

[DisallowMultipleComponent]

public class SwitchOff : MonoBehaviour
{
    public float afterSecs = 3;
    private float time;

    public float GetRemainingSecs()
    {
        return afterSecs - time;
    }

    void Update()
    {
        if (afterSecs <= 0 || time < 0) return;
        time += Time.deltaTime;
        if (time >= afterSecs) {
            transform.position = Vector2.zero;
            gameObject.SetActive(false);            
        }
    }

    private void OnEnable()
    {
        time = 0;
    }
}
