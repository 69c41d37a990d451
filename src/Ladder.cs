/*
 * Builds a straight run of segment copies spaced by the template collider's bounds. The count and
 * remainder are sent as network create data so every peer rebuilds the same run. When a break
 * leaves a run of segments cut off between two gaps, that run is exploded.
 */
using System.Collections.Generic;
using ZionBandwidthOptimizer.BitPacking;
using UnityEngine;
using UnityEngine.Events;

public class Ladder : MonoBehaviour
{
	public int segmentsCount = 1;

	public GameObject segment;

	[System.NonSerialized]
	public List<GameObject> segments = new List<GameObject>();

	private float remainder;

	public bool displaceVertical = true;

	public bool localTransform;

	public bool displaceHorizontal;

	private Bounds segmentBounds;

	private bool addBreakEvent = true;

	private void Awake()
	{
		// The bounds are read once from the template and give the spacing for every copy.
		segmentBounds = segment.GetComponent<Collider2D>().bounds;
		NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
	}

	private void Start()
	{
		// Segments placed in the scene are collected by child name when Generate hasn't filled the
		// list.
		if (segments.Count == 0)
		{
			Transform[] componentsInChildren = GetComponentsInChildren<Transform>();
			foreach (Transform transform in componentsInChildren)
			{
				if (transform.gameObject.name.Contains(segment.name))
				{
					segments.Add(transform.gameObject);
				}
			}
		}
		if (addBreakEvent)
		{
			AddBreakListener();
		}
	}

	public void Generate(int count, float remainder)
	{
		// Index 0 is kept, because after Generate it holds the template, which is reused rather
		// than destroyed.
		for (int i = 1; i < segments.Count; i++)
		{
			if (segments[i])
			{
				UnityEngine.Object.Destroy(segments[i]);
			}
		}
		segments.Clear();
		segmentsCount = count;
		// A count of zero hides the template and creates nothing.
		if (count == 0)
		{
			segment.SetActive(false);
			return;
		}
		segment.SetActive(true);
		segments.Add(segment);
		for (int j = 1; j < count; j++)
		{
			GameObject copy = UnityEngine.Object.Instantiate(segment, segment.transform.parent);
			// Copy j sits j segment sizes along each enabled axis: with a size of 2, copy 3 is 6
			// units out.
			Vector3 localPosition = new Vector3(displaceHorizontal ? ((float)j * segmentBounds.size.x) : 0f, displaceVertical ? ((float)j * segmentBounds.size.y) : 0f, 0f);
			if (!localTransform)
			{
				copy.transform.position = segment.transform.position + localPosition;
			}
			else
			{
				copy.transform.localPosition = localPosition;
			}
			copy.transform.rotation = segment.transform.rotation;
			copy.transform.localScale = segment.transform.localScale;
			segments.Add(copy);
		}
		this.remainder = remainder;
		// The last segment moves back by a positive remainder; the negative one from
		// GenerateInHeight leaves it in place.
		if (remainder > 0f)
		{
			GameObject last = segments[segments.Count - 1];
			Vector2 position = last.transform.localPosition;
			if (displaceVertical)
			{
				position.y -= remainder;
			}
			if (displaceHorizontal)
			{
				position.x -= remainder;
			}
			last.transform.localPosition = position;
		}
		if (addBreakEvent)
		{
			AddBreakListener();
		}
	}

	public void GenerateInWidth(float width)
	{
		// One fewer than the rounded-up count, with the leftover as a positive remainder. Width 5
		// and size 2 give 2 segments and remainder 1, so the last segment moves back by 1.
		segmentsCount = Mathf.CeilToInt(width / segmentBounds.size.x) - 1;
		Generate(segmentsCount, Mathf.Repeat(width, segmentBounds.size.x));
	}

	public void GenerateInHeight(float height)
	{
		// Height 5 and size 2 give 3 segments, and the remainder passed is -1.
		segmentsCount = Mathf.CeilToInt(height / segmentBounds.size.y);
		Generate(segmentsCount, 0f - Mathf.Repeat(height, segmentBounds.size.y));
	}

	private void AddBreakListener()
	{
		for (int i = 0; i < segments.Count; i++)
		{
			Break breakable = segments[i].GetComponentInChildren<Break>();
			if (breakable)
			{
				breakable.OnBreak.AddListener(OnSegmentBreak);
			}
		}
		// The flag makes the listener pass run once, whichever of Start or Generate reaches it
		// first.
		addBreakEvent = false;
	}

	private void OnSegmentBreak(Break broken)
	{
		// Finds the broken segment and nulls it. It then looks first toward index 0, then toward
		// the end, for the nearest earlier gap, and explodes every segment in between. With 0–5, 1
		// already gone and 4 broken, segments 2 and 3 explode. With no gap on either side, only
		// the broken one is removed.
		for (int brokenIndex = segments.Count - 1; brokenIndex >= 0; brokenIndex--)
		{
			GameObject gameObject = segments[brokenIndex];
			if (!gameObject)
			{
				continue;
			}
			Break component = gameObject.GetComponent<Break>();
			if (!component || component != broken)
			{
				continue;
			}
			segments[brokenIndex] = null;
			for (int gapIndex = brokenIndex - 1; gapIndex >= 0; gapIndex--)
			{
				if (segments[gapIndex] == null)
				{
					for (int j = brokenIndex - 1; j > gapIndex; j--)
					{
						GameObject runSegment = segments[j];
						if (runSegment != null && runSegment.GetComponent<Break>() != null)
						{
							segments[j].GetComponent<Break>().Explode(component.transform.position, 0f);
							segments[j] = null;
						}
					}
					return;
				}
			}
			for (int gapIndex = brokenIndex + 1; gapIndex < segments.Count; gapIndex++)
			{
				if (segments[gapIndex] == null)
				{
					for (int i = brokenIndex + 1; i < gapIndex; i++)
					{
						GameObject runSegment = segments[i];
						if (runSegment != null && runSegment.GetComponent<Break>() != null)
						{
							segments[i].GetComponent<Break>().Explode(component.transform.position, 0f);
							segments[i] = null;
						}
					}
					return;
				}
			}
		}
	}

	public void WriteCreateData(BitPacker cd)
	{
		// The count travels as a ushort and the remainder as a short float. The reader regenerates
		// from exactly these two values.
		cd.WriteUShort((ushort)segmentsCount);
		cd.WriteShortFloat(remainder);
	}

	public void ReadCreateData(BitPacker cd)
	{
		segmentsCount = cd.ReadUShort();
		remainder = cd.ReadShortFloat();
		Generate(segmentsCount, remainder);
	}
}
