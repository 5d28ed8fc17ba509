/*
 * Holds per-request state for symbol resolution: a nesting limit, a cache of member lists by type
 * name, and a tree of timed trace nodes with event counts. TryEnter and Leave pair up around
 * nested resolution. BeginTrace and EndTrace also pair up, building the tree on a stack. When
 * EndTrace closes the root node, a thread-pool work item writes an XML summary to the temp folder.
 * The trace methods are marked Conditional, so calls to them are compiled out unless
 * INTELLISENSE_DEBUG_TREE is defined where they are called.
 */
using System.Collections.Generic;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using System;
using System.Diagnostics;
using System.Xml;
using System.Text;
using System.IO;
using System.Threading;
using Directory = System.IO.Directory;
using Path = System.IO.Path;

sealed class DebugTreeTracer
{
    /// <summary>
    /// Compares type names ordinally, so case matters. GetOrCompute fills it and nothing here
    /// clears it, so a tracer reuses each computed list for its whole life.
    /// </summary>
    readonly Dictionary<string, IEnumerable<BaseSymbol>> symbolCache =
        new Dictionary<string, IEnumerable<BaseSymbol>>(StringComparer.Ordinal);

    /// <summary>
    /// Holds the open trace nodes with the innermost on top; an empty stack means no trace is in
    /// progress.
    /// </summary>
    Stack<TraceNode> traceStack = new Stack<TraceNode>();
    /// <summary>
    /// Appended after the timestamp in each saved file name, so files from one tracer differ even
    /// when their timestamps match.
    /// </summary>
    int fileCounter = 0;
    /// <summary>
    /// Created by the first CountEvent call; if no event is counted it stays null and SaveTrace
    /// writes no counts element.
    /// </summary>
    Dictionary<string, int> eventCounts;
    int depth;

    public int Depth()
    {
        return depth;
    }
    void SetDepth(int value)
    {
        depth = value;
    }
    /// <summary>
    /// Caps nesting at six levels. At depths 0 to 5 it increments the depth and returns true; at 6
    /// it returns false and leaves the depth unchanged. Leave belongs only after a true result.
    /// </summary>
    internal bool TryEnter()
    {
        if (this.Depth() >= 6)
        {
            return false;
        }

        this.SetDepth(this.Depth() + 1);
        return true;
    }

    /// <summary>
    /// Undoes one successful TryEnter, so the depth again matches the number of open levels.
    /// </summary>
    internal void Leave()
    {
        this.SetDepth(this.Depth() - 1);
    }

    /// <summary>
    /// Counts events by name: the first call for a name stores 1 and each later call adds one.
    /// </summary>
    [Conditional("INTELLISENSE_DEBUG_TREE")]
    internal void CountEvent(string name)
    {
        if (eventCounts == null)
        {
            eventCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        int value;
        if (eventCounts.TryGetValue(name, out value))
        {
            value++;
        }
        else
        {
            value = 1;
        }
        eventCounts[name] = value;
    }

    [Conditional("INTELLISENSE_DEBUG_TREE")]
    internal void TraceElement(LangElement element, string name)
    {
    }

    /// <summary>
    /// Renders an expression as short text for trace details. It recurses through the IsMemberOf
    /// chain of member accesses, calls and item uses, so a chain renders from its root outward. Any
    /// element type not matched falls back to its ToString.
    /// </summary>
    static string FormatElement(LangElement element)
    {
        // A null element, such as a chain with no receiver, gets a fixed text instead of throwing.
        if (element == null)
        {
            return StringTable.Get(1632539568);
        }
        var literal = element as Literal;
        if (literal != null)
        {
            if (literal.Value == null)
            {
                return StringTable.Get(1632541520);
            }
            // The literal's value is wrapped in the same delimiter on both sides.
            return StringTable.Get(1632541531) + literal.Value.ToString() + StringTable.Get(1632541531);
        }
        var varUse = element as DirectVarUse;
        if (varUse != null)
        {
            if (varUse.IsMemberOf != null)
            {
                // The receiver is formatted first and the variable name follows the separator.
                return FormatElement(varUse.IsMemberOf) + StringTable.Get(1632541539) + varUse.VarName.Value;
            }
            return StringTable.Get(1632540422) + varUse.VarName.Value;
        }
        var staticFieldUse = element as DirectStFldUse;
        if (staticFieldUse != null)
        {
            return staticFieldUse.TypeName.ToString() + StringTable.Get(1632541548) + staticFieldUse.PropertyName.Value;
        }
        var functionCall = element as DirectFcnCall;
        if (functionCall != null)
        {
            if (functionCall.IsMemberOf != null)
            {
                return FormatElement(functionCall.IsMemberOf) + StringTable.Get(1632541539) + functionCall.QualifiedName.ToString() + StringTable.Get(1632541558);
            }
            else
            {
                return functionCall.QualifiedName.ToString() + StringTable.Get(1632541558);
            }
        }
        var arrayEx = element as ArrayEx;
        if (arrayEx != null)
        {
            string separator = StringTable.Get(1632539368);
            // Each array item goes through FormatItem, and the results are joined with the
            // separator.
            string itemsText = string.Join(separator, System.Linq.Enumerable.Select(arrayEx.Items, FormatItem));
            return StringTable.Get(1632541567) + itemsText + StringTable.Get(1632539395);
        }
        var itemUse = element as ItemUse;
        if (itemUse != null)
        {
            if (itemUse.IsMemberOf != null)
            {
                return FormatElement(itemUse.IsMemberOf) + StringTable.Get(1632541539) + FormatElement(itemUse.Array) + StringTable.Get(1632541580);
            }
            return FormatElement(itemUse.Array) + StringTable.Get(1632541580);
        }
        var constantUse = element as GlobalConstUse;
        if (constantUse != null)
        {
            return constantUse.Name.ToString();
        }
        var newEx = element as NewEx;
        if (newEx != null)
        {
            return StringTable.Get(1632541591) + newEx.ClassNameRef.ToString() + StringTable.Get(1632539395) +
                   newEx.ClassNameRef.QualifiedName.ToString();
        }
        var staticMethodCall = element as DirectStMtdCall;
        if (staticMethodCall != null)
        {
            return staticMethodCall.ClassName.ToString() + StringTable.Get(1632541384) + staticMethodCall.MethodName.Value + StringTable.Get(1632541558);
        }
        return element.ToString();
    }

    /// <summary>
    /// The node's start time is set when it is created, through the TraceNode field initializer. A
    /// node opened while another is open becomes that node's child; with an empty stack it becomes
    /// a root.
    /// </summary>
    [Conditional("INTELLISENSE_DEBUG_TREE")]
    internal void BeginTrace(string category, string detail)
    {
        var node = new TraceNode
        {
            Category = category,
            Detail = detail
        };
        if (traceStack.Count > 0)
        {
            var parent = traceStack.Peek();
            if (parent.Children == null)
            {
                parent.Children = new List<TraceNode>(1);
            }
            parent.Children.Add(node);
            traceStack.Push(node);
        }
        else
        {
            traceStack.Push(node);
        }
    }

    /// <summary>
    /// Pops the innermost node, so each EndTrace must match an earlier BeginTrace, because Pop on
    /// an empty stack throws.
    /// </summary>
    [Conditional("INTELLISENSE_DEBUG_TREE")]
    internal void EndTrace()
    {
        var job = new TraceSaveJob
        {
            Recorder = this,
            Node = traceStack.Pop()
        };
        job.Node.EndTime = DateTime.UtcNow;
        try
        {
            // Only closing the root queues a save; nested nodes stay in their parent's Children
            // list. A failure to queue is swallowed and does not reach the caller.
            if (traceStack.Count == 0)
            {
                ThreadPool.QueueUserWorkItem(OnTraceCompleted, job);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. It builds the file name from the temp folder, a prefix, the
    /// current local time and fileCounter, then writes an indented XML document holding the cache
    /// size and one line per counted event.
    /// </summary>
    [Conditional("INTELLISENSE_DEBUG_TREE")]
    void SaveTrace(TraceNode node)
    {
        string folder = EditorHelpers.TempPath;
        string prefix = StringTable.Get(1632541603);
        string timestamp = DateTime.Now.ToString(StringTable.Get(1632541639));
        int index = fileCounter++;
        string fileName = Path.Combine(folder, prefix + timestamp + index + StringTable.Get(1632539709));
        // A failure to create the folder is swallowed; the writer then fails, and the catch below
        // absorbs that.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
        }
        catch
        {
        }
        var duration = node.EndTime - node.StartTime;
        try
        {
            using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings
            {
                Indent = true
            }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(StringTable.Get(1632541675));
                writer.WriteAttributeString(StringTable.Get(1632541686), symbolCache.Count.ToString());
                if (eventCounts != null)
                {
                    var builder = new StringBuilder();
                    foreach (var pair in eventCounts)
                    {
                        builder.AppendLine(pair.Key + StringTable.Get(1632540348) + pair.Value.ToString());
                    }
                    writer.WriteElementString(StringTable.Get(1632541704), builder.ToString());
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes one node with its category, detail, duration and share of the total as a percentage.
    /// For example, a 30 ms node under a 120 ms total gives 30 / 120 * 100 = 25. The division is
    /// done in double, so a zero total gives a non-finite share rather than an exception.
    /// </summary>
    [Conditional("INTELLISENSE_DEBUG_TREE")]
    static void WriteNode(TraceNode node, XmlWriter writer, TimeSpan total)
    {
        var duration = node.EndTime - node.StartTime;
        writer.WriteStartElement(StringTable.Get(1632541719));
        writer.WriteAttributeString(StringTable.Get(1632539459), node.Category);
        writer.WriteAttributeString(StringTable.Get(1632541730), node.Detail);
        writer.WriteAttributeString(StringTable.Get(1632541742), duration.ToString(StringTable.Get(1632541753)));
        writer.WriteAttributeString(StringTable.Get(1632541761), (duration.TotalMilliseconds / total.TotalMilliseconds * 100).ToString(StringTable.Get(1632541775)));
        if (node.Children != null)
        {
            foreach (var child in node.Children)
            {
            }
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Computes the list for a type name at most once and then returns the stored sequence. A null
    /// name skips the cache and calls compute every time. If compute returns a lazy query, each
    /// caller enumerates it again.
    /// </summary>
    internal IEnumerable<BaseSymbol> GetOrCompute(string typeName, Func<IEnumerable<BaseSymbol>> compute)
    {
        if (typeName == null)
        {
            return compute();
        }
        IEnumerable<BaseSymbol> ret;
        if (!symbolCache.TryGetValue(typeName, out ret))
        {
            symbolCache[typeName] = ret = compute();
        }

        return ret;
    }

    /// <summary>
    /// One timed step of the trace; Children is created when the first child is added.
    /// </summary>
    sealed class TraceNode
    {
        public DateTime StartTime = DateTime.UtcNow;
        public string Category;
        public string Detail;
        public bool IsEnabled = true;
        public DateTime EndTime;
        public List<TraceNode> Children;
    }

    /// <summary>
    /// Pairs the finished root with the tracer that saves it, as the single state object that the
    /// thread pool passes on.
    /// </summary>
    sealed class TraceSaveJob
    {
        public TraceNode Node;
        public DebugTreeTracer Recorder;
    }

    /// <summary>
    /// An item that is not a value item is cast to a reference item. Only its value or reference
    /// expression is formatted.
    /// </summary>
    static string FormatItem(Item item)
    {
        var valueItem = item as ValueItem;
        return FormatElement(valueItem != null ? valueItem.ValueExpr : ((RefItem)item).RefToGet);
    }

    /// <summary>
    /// Thread-pool callback that unpacks the job and has its recorder save the node.
    /// </summary>
    static void OnTraceCompleted(object state)
    {
        var job = (TraceSaveJob)state;
        job.Recorder.SaveTrace(job.Node);
    }
}
