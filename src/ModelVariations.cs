/*
 * Keeps one head and one body model visible at a time out of two arrays of alternatives.
 * Out-of-range indices fall back to the first entry, and empty arrays make the activation calls do
 * nothing.
 */
using UnityEngine;

public class ModelVariations : MonoBehaviour
{
    public GameObject[] heads;
    public GameObject[] bodies;
    [HideInInspector]
    public GameObject activeHead;
    [HideInInspector]
    public GameObject activeBody;

    public void ActivateHead(int index)
    {
        if (heads.Length == 0) return;

        var head = GetHead(index);
        if (head)
        {
            // Every head is hidden before the chosen one is shown, so only one stays active.
            for (var i = 0; i < heads.Length; ++i)
            {
                heads[i].SetActive(false);
            }

            head.SetActive(true);
            activeHead = head;
        }
    }

    public void ActivateBody(int index)
    {
        if (bodies.Length == 0) return;

        var body = GetBody(index);
        if (body)
        {
            for (var i = 0; i < bodies.Length; ++i)
            {
                bodies[i].SetActive(false);
            }

            body.SetActive(true);
            activeBody = body;
        }
    }

    public GameObject GetHead(int index)
    {
        if (heads.Length == 0) return null;
        // For example, with three heads an index of 3 or -1 returns heads[0].
        if (index < 0 || index > heads.Length - 1) return heads[0];
        return heads[index];
    }

    public GameObject GetBody(int index)
    {
        if (bodies.Length == 0) return null;
        if (index < 0 || index > bodies.Length - 1) return bodies[0];
        return bodies[index];
    }
}
