/*
 * Finds spans in the buffer from the colorizer's tokens, read line by line through the owning
 * CommentAwareSource. A token with code 228 opens a span and the next token with code 230 closes
 * it, so one span may cross several lines.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core;

internal sealed partial class CommentAwareSource : Source
{
	public CommentAwareSource(LanguageService service, IVsTextLines textLines, Colorizer colorizer)
		: base(service, textLines, colorizer)
	{
	}

	/// <summary>
	/// A null result from the colorizer becomes an empty array, so callers can loop without a null
	/// check.
	/// </summary>
	internal TokenInfo[] GetLineTokens(int line)
	{
		return GetColorizer().GetLineInfo(GetTextLines(), line, ColorState) ?? new TokenInfo[0];
	}

	private sealed partial class CommentSpanSource
	{
		private readonly CommentAwareSource owner;

		public CommentSpanSource(CommentAwareSource owner)
		{
			this.owner = owner;
		}

		private CommentAwareSource GetOwner()
		{
			return owner;
		}

		public IEnumerable<TextSpan> GetCommentSpans()
		{
			TokenInfo[] tokens = null;
			bool inComment = false;
			// A second 228 token before any 230 moves the start to the later token.
			ShortPosition start = ShortPosition.Invalid;
			int line;

			for (line = 0; line < GetOwner().GetLineCount(); line++)
			{
				tokens = GetOwner().GetLineTokens(line);
				if (tokens == null)
				{
					continue;
				}

				for (int i = 0; i < tokens.Length; i++)
				{
					if (tokens[i].Token == 228)
					{
						inComment = true;
						start.Line = line;
						start.Column = tokens[i].StartIndex;
					}
					if (!inComment || tokens[i].Token != 230)
					{
						continue;
					}
					inComment = false;
					TextSpan span = default(TextSpan);
					span.iStartLine = start.Line;
					span.iStartIndex = start.Column;
					span.iEndLine = line;
					// EndIndex is inclusive, so a closing token ending at 14 gives an exclusive
					// end of 15.
					span.iEndIndex = tokens[i].EndIndex + 1;
					yield return span;
				}
			}

			// A span still open after the loop is closed at the end of the last line's final
			// token, or at column 0 if that line had none.
			if (inComment)
			{
				inComment = false;
				TextSpan span = default(TextSpan);
				span.iStartLine = start.Line;
				span.iStartIndex = start.Column;
				span.iEndLine = line;
				span.iEndIndex = (tokens != null && tokens.Length > 0) ? tokens[tokens.Length - 1].EndIndex + 1 : 0;
				yield return span;
			}
		}
	}
}
