using System.Collections.Generic;
using UnityEngine;

public static class MultiTagsHelperMethods
{
	/// <summary>
	/// Matches the built-in tag first, then the MultiTags list; all comparisons ignore case using
	/// the current culture.
	/// </summary>
	public static bool HasTag(this GameObject go, string tagToCheck)
	{
		if (string.Equals(go.tag, tagToCheck, System.StringComparison.CurrentCultureIgnoreCase))
		{
			return true;
		}

		MultiTags CGC = go.GetComponent<MultiTags >();

		//No CGC so use Tag only
		if ( CGC == null )
		{
			// Reached only after the built-in tag has already failed to match, so this always
			// returns false.
			return string.Equals(go.tag, tagToCheck, System.StringComparison.CurrentCultureIgnoreCase);
		}
		//Found a CGC so check its local tag list
		else
		{
			foreach ( MT TagZ in CGC.localTagList )
			{
				if ( string.Equals(TagZ.Name, tagToCheck, System.StringComparison.CurrentCultureIgnoreCase) )
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// True if any entry matches the built-in tag or the MultiTags list. Returns false for a null
	/// object or null array, and for an empty array.
	/// </summary>
	public static bool HasTag(this GameObject go, string[] tags)
	{
		if (go == null) return false;
		if (tags == null) return false;

		foreach(string t in tags)
		{
			if (string.Equals(go.tag, t, System.StringComparison.CurrentCultureIgnoreCase))
			{
				return true;
			}
		}

		// The first pass has already ruled out the built-in tag, so this pass only matters when a
		// MultiTags component is present.
		foreach(string t in tags)
		{
			MultiTags CGC = go.GetComponent<MultiTags >();

			//No CGC so use Tag only
			if ( CGC == null )
			{
				return string.Equals(go.tag, t, System.StringComparison.CurrentCultureIgnoreCase);
			}
			else
			{
				foreach ( MT TagZ in CGC.localTagList )
				{
					if ( string.Equals(TagZ.Name, t, System.StringComparison.CurrentCultureIgnoreCase) )
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Adds a MultiTags component on demand. A name already present, in any letter case, is not
	/// added twice.
	/// </summary>
	public static void AddTag(this GameObject go, string newTag)
	{
		MultiTags CGC = go.GetComponent<MultiTags >();

		//No MultiTags so add one in order to handle this
		if ( CGC == null )
		{
			go.AddComponent<MultiTags>();
			CGC = go.GetComponent<MultiTags >();
		}

		if ( !HasTagPrivate(CGC, newTag) ) //Doesn't have this tag so go ahead and add it
		{
			MT tagitem = new MT();
			tagitem.Name = newTag;
			CGC.localTagList.Add( tagitem );
		}
	}

	/// <summary>
	/// The built-in tag is compared with exact case here, while the list lookup below ignores case.
	/// </summary>
	public static void RemoveTag(this GameObject go, string tag)
	{
		if ( go.tag == tag)
		{
			go.tag = "";
		}

		MultiTags CGC = go.GetComponent<MultiTags >();

		//No MultiTags so nothing more to remove
		if ( CGC == null )
		{
			return;
		}

		MT tagitem = GetTagItem(CGC, tag);

		if (tagitem == null)
		{
			return;
		}

		CGC.localTagList.Remove(tagitem);
	}

	private static bool HasTagPrivate(MultiTags go, string tagToCheck)
	{
		//Found a CGC so check its local tag list
		foreach ( MT TagZ in go.localTagList )
		{
			if ( string.Equals(TagZ.Name, tagToCheck, System.StringComparison.CurrentCultureIgnoreCase) )
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns the first case-insensitive match, or null; only that one entry is removed, even if
	/// duplicates exist.
	/// </summary>
	private static MT GetTagItem(MultiTags CGC, string tagToCheck)
	{
		foreach ( MT TagZ in CGC.localTagList )
		{
			if ( string.Equals(TagZ.Name, tagToCheck, System.StringComparison.CurrentCultureIgnoreCase) )
			{
				return TagZ;
			}
		}

		return null;
	}
}

[System.Serializable]
public class MT
{
	public string Name;
	public byte ID;
}
