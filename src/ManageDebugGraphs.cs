/*
 * Shows or hides the child debug graphs, starting from isOn once they are ready and flipping on
 * each press of onOffKey; on a dedicated server outside the editor it deactivates itself.
 */
using System.Collections;
using UnityEngine;

public class ManageDebugGraphs : MonoBehaviour
{
    public KeyCode onOffKey = KeyCode.F2;
    public bool isOn;
    GraphGenerator[] graphs;

    // Start is called before the first frame update
    public void Start()
    {
        if (Net.IsDedicatedNotInEditor)
        {
            gameObject.SetActive(false);
            return;
        }
        graphs = transform.GetComponentsInChildren<GraphGenerator>();
        // Started by name, so renaming InitializationRoutine breaks this call.
        StartCoroutine("InitializationRoutine");
    }

    public IEnumerator InitializationRoutine()
    {
        foreach (GraphGenerator g in graphs)
        {
            if (!g.canStart)
            {
                yield return null;
            }
        }
        SetGraphsOn(isOn);
        Debug.Log("Debug Graphs initialized");
    }

    // Update is called once per frame
    public void Update()
    {
        if (Input.GetKeyDown(onOffKey))
        {
            isOn = !isOn;
            SetGraphsOn(isOn);
        }
    }

    void SetGraphsOn(bool on)
    {
        foreach (GraphGenerator g in graphs)
        {
            g.gameObject.SetActive(on);
            if (on)
            {
                // Turning graphs off leaves image.enabled as it is.
                g.image.enabled = true;
            }
        }
    }
}
