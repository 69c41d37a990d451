/*
 * Destroys its object timeOutSecs after it starts counting, counting only while the object has no
 * parent; networked objects go through Prefabs.instance.Master_Destroy. A time of -1 means not
 * counting, until timeOutOnSpawn or SetTimeoutSecs starts it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TimeOut : MonoBehaviour
{
    public float timeOutSecs = 5;
    public bool timeOutOnSpawn;
    private float time;

    private NetworkObject net;

    private void Start()
    {
        time = timeOutOnSpawn ? 0 : -1;
        net = GetComponent<NetworkObject>();
    }

    public TimeOut SetTimeoutSecs(float t) {
        time = 0;
        timeOutSecs = t;
        timeOutOnSpawn = true;
        return this;
    }

    public float GetRemainingSecs() {
        return timeOutSecs - time;
    }

    void Update()
    {
        if (timeOutSecs <= 0 || time < 0 || transform.parent != null) return;
        time += Time.deltaTime;
        if (time >= timeOutSecs) {
            if (GetComponent<NetworkObject>())
                Prefabs.instance.Master_Destroy(gameObject);
            else
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Subtracting one frame's delta cancels Update's addition, so calling this every frame holds
    /// the count.
    /// </summary>
    public void PauseForATick() {
        if (time > Time.deltaTime) { // just wait for one tick, then resume
            time -= Time.deltaTime;
        }
    }

}
