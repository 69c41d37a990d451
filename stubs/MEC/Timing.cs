// Stand-in for More Effective Coroutines (MEC.Timing, CoroutineHandle, Segment, CancelWith): replacement, runs
// IEnumerator<float> coroutines in the Update, FixedUpdate and LateUpdate of one "Timing Controller" object.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MEC {
    public enum Segment { Update, FixedUpdate, LateUpdate }

    public struct CoroutineHandle {
        internal readonly int id;
        internal CoroutineHandle(int id) { this.id = id; }
        public bool IsValid => id != 0;
    }

    // A yielded float is the Timing.LocalTime (Time.time) at which to resume; anything not later than
    // the current time (WaitForOneFrame, 0) resumes at the next run of the segment.
    public class Timing : MonoBehaviour {
        public const float WaitForOneFrame = float.NegativeInfinity;

        sealed class Routine {
            public IEnumerator<float> body;
            public int id;
            public float resumeAt;
            public bool done;
        }

        static Timing instance;
        static int lastId;
        readonly List<Routine>[] lists = { new List<Routine>(), new List<Routine>(), new List<Routine>() };

        static Timing Instance {
            get {
                if (instance == null) {
                    var go = new GameObject("Timing Controller");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Timing>();
                }
                return instance;
            }
        }

        static float LocalTime => Time.time;

        public static float WaitForSeconds(float waitTime) => LocalTime + waitTime;

        public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine) => RunCoroutine(coroutine, Segment.Update);

        // The tag is kept by MEC for killing by tag; no caller kills by tag.
        public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine, string tag) => RunCoroutine(coroutine, Segment.Update);

        // Runs the coroutine to its first yield at once, as MEC does.
        public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine, Segment segment) {
            if (coroutine == null) return default;
            var r = new Routine { body = coroutine, id = ++lastId };
            if (Step(r)) Instance.lists[(int)segment].Add(r);
            return new CoroutineHandle(r.id);
        }

        public static CoroutineHandle CallDelayed(float delay, Action action) => RunCoroutine(Delayed(delay, action));

        static IEnumerator<float> Delayed(float delay, Action action) {
            yield return WaitForSeconds(delay);
            action();
        }

        public static void KillCoroutines() {
            if (instance == null) return;
            foreach (List<Routine> list in instance.lists) foreach (Routine r in list) r.done = true;
        }

        public static void KillCoroutines(CoroutineHandle handle) {
            if (instance == null || !handle.IsValid) return;
            foreach (List<Routine> list in instance.lists) foreach (Routine r in list) if (r.id == handle.id) r.done = true;
        }

        // Advances one coroutine; false when it has ended (finished, killed or thrown).
        static bool Step(Routine r) {
            try {
                if (!r.body.MoveNext()) r.done = true;
                else r.resumeAt = r.body.Current;
            } catch (Exception e) {
                Debug.LogException(e);
                r.done = true;
            }
            return !r.done;
        }

        void Run(Segment segment) {
            List<Routine> list = lists[(int)segment];
            int count = list.Count; // coroutines started meanwhile wait for the next run
            for (int i = 0; i < count; i++) {
                Routine r = list[i];
                if (!r.done && r.resumeAt <= LocalTime) Step(r);
            }
            list.RemoveAll(r => r.done);
        }

        void Update() => Run(Segment.Update);
        void FixedUpdate() => Run(Segment.FixedUpdate);
        void LateUpdate() => Run(Segment.LateUpdate);
    }

    public static class MECExtensionMethods {
        // Ends the coroutine once the object is destroyed or inactive.
        public static IEnumerator<float> CancelWith(this IEnumerator<float> coroutine, GameObject gameObject) {
            while (gameObject && gameObject.activeInHierarchy && coroutine.MoveNext()) yield return coroutine.Current;
        }
    }
}
