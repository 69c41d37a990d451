/*
 * Loads a word list, one word per line, from a Resources text asset and replaces every
 * case-insensitive match of each word in a string with a run of the replacement string. If the
 * asset fails to load or is empty, strings pass through unchanged.
 */
using UnityEngine;
using System.Text.RegularExpressions;

public class FamilyFriendly : MonoBehaviour
{
	public string fileWithWords;

    private string[] filteredWords;

	// Use this for initialization
	void Start () {
		TextAsset fileWithBadWordsInfo = (TextAsset)Resources.Load(fileWithWords, typeof(TextAsset));

		if (fileWithBadWordsInfo != null && ! string.IsNullOrEmpty(fileWithBadWordsInfo.text) ) 
		{
			filteredWords = fileWithBadWordsInfo.text.Split(new string[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
			Debug.Log("Family filter words loaded from " + fileWithWords);
		}
		else
		{
			Debug.LogError("Failed to load family filter file: " + fileWithWords);
        }
    }
	
	// replace bad words with "*"
	public string ToFamilyFriendlyString(string input, string replacementStr = "*" )
	{
		if (filteredWords == null)
			return input;

		foreach ( string s in filteredWords) 
		{
			if (string.IsNullOrEmpty(s))
				continue;

			string replacement = "";
			for (int i = 0; i <= s.Length; i++)
				replacement += replacementStr;

            // Each word is used as a regex pattern, so any regex metacharacters in the word file
            // keep their regex meaning.
            input = Regex.Replace(input.ToString(), s, replacement, RegexOptions.IgnoreCase) ;
		}
		return input.ToString();
	}
}
