/// <summary>
/// A keyed rotation over printable ASCII (space to '~'). Each character is mirrored around a
/// point set by the key character at its place plus 39, so applying Rot39 twice with the same key
/// gives the text back. Other characters pass unchanged.
/// </summary>
public static class StringCipher {
    const int First = 32;
    const int Count = 95;

    public static string Rot39(string text, string key) {
        if (string.IsNullOrEmpty(text)) {
            return text;
        }
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++) {
            int c = chars[i] - First;
            if (c < 0 || c >= Count) {
                continue;
            }
            int k = string.IsNullOrEmpty(key) ? 0 : key[i % key.Length];
            chars[i] = (char)(First + (((k + 39 - c) % Count) + Count) % Count);
        }
        return new string(chars);
    }
}
