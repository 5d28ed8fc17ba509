/*
 * Yields one task item per comment in the unit whose text matches a task token. Each item carries
 * the comment's first line and column, its trimmed text from the token on, and the number paired
 * with that token.
 */
using System;
using System.Collections.Generic;
using PHP.Core;

internal sealed partial class TaskListScanner
{
	public static IEnumerable<Tuple<int, int, string, int>> GetTaskItems(object source, string text, SourceUnit unit)
	{
		// Because this is an iterator, these checks run on the first MoveNext, not when
		// GetTaskItems is called.
		ActivityLog.RequireNotNull(source, ResourceStrings.Get(-2146572477));
		ActivityLog.RequireNotNull(text, ResourceStrings.Get(-2146572430));

		if (unit == null || unit.GetComments() == null)
		{
			yield break;
		}

		var tokens = GetTaskTokens();
		if (tokens == null || tokens.Item1.Length == 0)
		{
			yield break;
		}

		foreach (var comment in unit.GetComments())
		{
			int start = comment.FirstOffset;
			// Leading '/' and '#' characters are skipped, so matching in "// x" starts at the
			// third character.
			while (start < text.Length && (text[start] == '/' || text[start] == '#'))
			{
				start++;
			}

			for (int i = 0; i < tokens.Item1.Length; i++)
			{
				int match;
				if (EditorHelpers.TryMatchWordAt(text, tokens.Item1[i], start, out match) || match != -1 && IsTagTerminator(text[match]))
				{
					start = match - tokens.Item1[i].Length;
					string description = text.Substring(start, comment.LastOffset - start).Trim();
					yield return new Tuple<int, int, string, int>(comment.FirstLine, comment.FirstColumn, description, tokens.Item2[i]);
					// Only the first matching token per comment yields an item.
					break;
				}
			}
		}
	}
}
