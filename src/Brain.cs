/*
 * Picks among scored decisions: Decide gives each valid decision its calculated priority and each
 * invalid one negative infinity, then sorts the list with the highest priority first. DoDecision
 * runs the decision at the given index, calling Start only when it differs from the last one run,
 * and on failure calls Fail and re-sorts.
 */
using System.Collections.Generic;

public class Brain
{
	public abstract class Decision
	{
		public string name;

		public abstract float CalculatePriority();
		public abstract void Start();
		public abstract bool Do();
		public abstract void Fail();
		public abstract bool IsValid();

		public float Priority { get; set; }
	}

	[System.NonSerialized]
	public List<Decision> list = new List<Decision>();
	[System.NonSerialized]
	public bool doFailed;

	Decision lastDecision;

	public void AddDecision(string name, Decision d)
	{
		d.name = name;
		list.Add(d);
	}

	public void Decide()
	{
		if (list.Count == 0) {
			return;
		}

		foreach (var decision in list) {
			decision.Priority = decision.IsValid() ? decision.CalculatePriority() : float.NegativeInfinity;
		}

		list.Sort((p1, p2) => Compare(p1.Priority, p2.Priority));
	}

	public void DoDecision(int index)
	{
		if (index >= list.Count) {
			return;
		}

		var d = list[index];

		if (lastDecision != d) {
			lastDecision = d;
			d.Start();
		}

		// doFailed stays set after the call, so the caller can tell this step failed.
		doFailed = !d.Do();

		if (doFailed) {
			d.Fail();
			// Re-sorting means the same index may name a different decision on the next call.
			Decide();
		}
	}

	static int Compare(float x, float y)
	{
		// Lower x sorts after, giving descending order. Ties return 0.
		if (x < y)
			return 1;
		if (x > y)
			return -1;

		return 0;
	}
}
