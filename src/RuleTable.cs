using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;

/// <summary>
/// Named rules matched backwards over a <see cref="TokenCursor"/>, from token 0 towards the start of the
/// text. A rule's alternatives are tried in the order they were added: a callback that reads the tokens
/// itself, or a pattern of rule names separated by spaces, in text order, whose values (in the same order)
/// an action combines. Null fails; a disabled or unknown name always fails.
/// </summary>
internal sealed class RuleTable
{
    public delegate object Callback(RuleTable rules, TokenCursor cursor, ref int index);

    private sealed class Alternative
    {
        public string[] Pattern;
        public Func<object[], object> Action;
        public Callback Callback;
    }

    private readonly Dictionary<string, List<Alternative>> rules = new Dictionary<string, List<Alternative>>();
    private readonly HashSet<string> disabled = new HashSet<string>();

    public void AddRule(string name, string pattern, Func<object[], object> action)
    {
        Add(name, new Alternative { Pattern = pattern.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), Action = action });
    }

    public void AddRules(string name, string[] patterns, Func<object[], object> action)
    {
        foreach (string pattern in patterns)
            AddRule(name, pattern, action);
    }

    public void AddCallbackRule(string name, Callback callback)
    {
        Add(name, new Alternative { Callback = callback });
    }

    public void Disable(string name)
    {
        disabled.Add(name);
    }

    /// <returns>The value of the named rule matched at token 0, or <c>null</c>.</returns>
    public object TryMatch(string name, TokenCursor cursor)
    {
        int index = 0;
        return Match(name, cursor, ref index, new HashSet<KeyValuePair<string, int>>());
    }

    /// <summary>
    /// Moves the index past whitespace and comments.
    /// </summary>
    public void SkipTokens(TokenCursor cursor, ref int index)
    {
        for (TokenInfo token; (token = cursor.GetToken(index)) != null; index++)
        {
            if (TokenCursor.IsSignificant(token))
                return;
        }
    }

    private void Add(string name, Alternative alternative)
    {
        List<Alternative> list;
        if (!rules.TryGetValue(name, out list))
            rules.Add(name, list = new List<Alternative>());
        list.Add(alternative);
    }

    /// <summary>
    /// The index moves only on success. A rule asked for again at the token it is being matched at fails,
    /// so a rule that starts (at its end) with itself does not recurse forever.
    /// </summary>
    private object Match(string name, TokenCursor cursor, ref int index, HashSet<KeyValuePair<string, int>> active)
    {
        List<Alternative> alternatives;
        var key = new KeyValuePair<string, int>(name, index);
        if (disabled.Contains(name) || !rules.TryGetValue(name, out alternatives) || !active.Add(key))
            return null;

        try
        {
            foreach (Alternative alternative in alternatives)
            {
                int i = index;
                object value = alternative.Callback != null ? alternative.Callback(this, cursor, ref i) : MatchPattern(alternative, cursor, ref i, active);
                if (value != null)
                {
                    index = i;
                    return value;
                }
            }
            return null;
        }
        finally
        {
            active.Remove(key);
        }
    }

    private object MatchPattern(Alternative alternative, TokenCursor cursor, ref int index, HashSet<KeyValuePair<string, int>> active)
    {
        object[] values = new object[alternative.Pattern.Length];
        for (int k = values.Length - 1; k >= 0; k--)
        {
            if ((values[k] = Match(alternative.Pattern[k], cursor, ref index, active)) == null)
                return null;
        }
        return alternative.Action(values);
    }
}
