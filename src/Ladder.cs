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
		segmentBounds = segment.GetComponent<Collider2D>().bounds;
		NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
	}

	private void Start()
	{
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
		// Index 0 is the template segment and is reused instead of destroyed.
		for (int i = 1; i < segments.Count; i++)
		{
			if ((bool)segments[i])
			{
				UnityEngine.Object.Destroy(segments[i]);
			}
		}
		segments.Clear();
		segmentsCount = count;
		// A count of zero hides the template and leaves the segment list empty.
		if (count == 0)
		{
			segment.SetActive(false);
			return;
		}
		segment.SetActive(true);
		segments.Add(segment);
		for (int j = 1; j < count; j++)
		{
			GameObject gameObject = UnityEngine.Object.Instantiate(segment, segment.transform.parent);
			Vector3 localPosition = new Vector3(displaceHorizontal ? ((float)j * segmentBounds.size.x) : 0f, displaceVertical ? ((float)j * segmentBounds.size.y) : 0f, 0f);
			if (!localTransform)
			{
				gameObject.transform.position = segment.transform.position + localPosition;
			}
			else
			{
				gameObject.transform.localPosition = localPosition;
			}
			gameObject.transform.rotation = segment.transform.rotation;
			gameObject.transform.localScale = segment.transform.localScale;
			segments.Add(gameObject);
		}
		this.remainder = remainder;
		// The last segment moves back by the remainder, so a negative value from GenerateInHeight
		// pushes it forward along the axis.
		if (remainder > 0f)
		{
			GameObject gameObject2 = segments[segments.Count - 1];
			Vector2 vector = gameObject2.transform.localPosition;
			if (displaceVertical)
			{
				vector.y -= remainder;
			}
			if (displaceHorizontal)
			{
				vector.x -= remainder;
			}
			gameObject2.transform.localPosition = vector;
		}
		// Break listeners are added at most once, in Start or in Generate, whichever runs first.
		if (addBreakEvent)
		{
			AddBreakListener();
		}
	}

	public void GenerateInWidth(float width)
	{
		// For width 5 and segments 2 wide, CeilToInt gives 3, minus one is 2 segments, with
		// remainder 1.
		segmentsCount = Mathf.CeilToInt(width / segmentBounds.size.x) - 1;
		Generate(segmentsCount, Mathf.Repeat(width, segmentBounds.size.x));
	}

	public void GenerateInHeight(float height)
	{
		segmentsCount = Mathf.CeilToInt(height / segmentBounds.size.y);
		Generate(segmentsCount, 0f - Mathf.Repeat(height, segmentBounds.size.y));
	}

	private void AddBreakListener()
	{
		for (int i = 0; i < segments.Count; i++)
		{
			Break componentInChildren = segments[i].GetComponentInChildren<Break>();
			if ((bool)componentInChildren)
			{
				componentInChildren.OnBreak.AddListener(OnSegmentBreak);
			}
		}
		addBreakEvent = false;
	}

	/// <summary>
	/// When a segment breaks, the intact run between it and the nearest break on one side explodes;
	/// the lower side is checked before the upper one.
	/// </summary>
	private void OnSegmentBreak(Break broken)
	{
		for (int num = segments.Count - 1; num >= 0; num--)
		{
			GameObject gameObject = segments[num];
			if (!gameObject)
			{
				continue;
			}
			Break component = gameObject.GetComponent<Break>();
			if (!component || component != broken)
			{
				continue;
			}
			segments[num] = null;
			for (int num2 = num - 1; num2 >= 0; num2--)
			{
				if (segments[num2] == null)
				{
					for (int num3 = num - 1; num3 > num2; num3--)
					{
						GameObject obj = segments[num3];
						if (!(obj == null) && !(obj.GetComponent<Break>() == null))
						{
							segments[num3].GetComponent<Break>().Explode(component.transform.position, 0f);
							segments[num3] = null;
						}
					}
					return;
				}
			}
			for (int num2 = num + 1; num2 < segments.Count; num2++)
			{
				if (segments[num2] == null)
				{
					for (int i = num + 1; i < num2; i++)
					{
						GameObject obj2 = segments[i];
						if (!(obj2 == null) && !(obj2.GetComponent<Break>() == null))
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

	/// <summary>
	/// This pair must be written and read in the same order, and the read rebuilds the ladder on
	/// the receiving client.
	/// </summary>
	public void WriteCreateData(BitPacker cd)
	{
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
