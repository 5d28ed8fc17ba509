/*
 * Case-insensitive string comparisons, mostly folding only the ASCII letters a to z.
 */
using System;

internal static class StringUtilities {
	public static bool EqualsIgnoreCase(this string value, string other) {
		// Two nulls are equal, while one null and one non-null are not.
		if (value==null || other==null) {
			return object.ReferenceEquals(value, other);
		}
		return value.Equals(other, StringComparison.InvariantCultureIgnoreCase);
	}
	public static bool MatchesIgnoreCaseAt(this string text, string pattern, int index) {
		// A match that would run past the end fails. For text length 5, index 3 and pattern length
		// 3, 3+3=6>5 returns false.
		if (index+pattern.Length>text.Length) {
			return false;
		}
		int i=index;
		int j=0;
		while (j<pattern.Length) {
			char a=text[i];
			char b=pattern[j];
			// Only a to z are folded, so other characters must match exactly.
			if (a!=b && ToUpperAscii(a)!=ToUpperAscii(b)) {
				return false;
			}
			j++;
			i++;
		}
		return true;
	}
	/// <summary>
	/// File paths are compared ignoring case, as the file system of the IDE does.
	/// </summary>
	public static bool PathEquals(string path, string other) {
		return string.Equals(path, other, StringComparison.OrdinalIgnoreCase);
	}
	public static char ToUpperAscii(this char c) {
		if (c>='a' && c<='z') {
			// For example, 'a' is 97, and 97-32=65 gives 'A'.
			return (char)(c-32);
		}
		return c;
	}
}
