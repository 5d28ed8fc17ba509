// Stands in for the IDE's automation model (EnvDTE) of a project item: the item, the IDE object, its events and the document events, answering the members the package calls.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

public class FakeAutomation : RealProxy
{
    readonly Dictionary<string, Func<object[], object>> members;
    FakeAutomation(Type type, Dictionary<string, Func<object[], object>> members) : base(type) { this.members = members; }
    static T Create<T>(Dictionary<string, Func<object[], object>> members) => (T)new FakeAutomation(typeof(T), members).GetTransparentProxy();

    /// The handlers added to the document events' DocumentClosing.
    public static readonly List<EnvDTE._dispDocumentEvents_DocumentClosingEventHandler> DocumentClosing = new List<EnvDTE._dispDocumentEvents_DocumentClosingEventHandler>();
    static readonly EnvDTE.DocumentEvents documentEvents = Create<EnvDTE.DocumentEvents>(new Dictionary<string, Func<object[], object>> {
        ["add_DocumentClosing"] = a => { DocumentClosing.Add((EnvDTE._dispDocumentEvents_DocumentClosingEventHandler)a[0]); return null; },
        ["remove_DocumentClosing"] = a => DocumentClosing.Remove((EnvDTE._dispDocumentEvents_DocumentClosingEventHandler)a[0]) });
    /// The IDE's automation object: its events give the events of all documents.
    public static readonly EnvDTE.DTE Dte = Create<EnvDTE.DTE>(new Dictionary<string, Func<object[], object>> {
        ["get_Events"] = a => Create<EnvDTE.Events>(new Dictionary<string, Func<object[], object>> { ["get_DocumentEvents"] = b => documentEvents }) });

    /// The automation object of a file in a project (its document object is not offered).
    public static EnvDTE.ProjectItem ProjectItem(string path) => Create<EnvDTE.ProjectItem>(new Dictionary<string, Func<object[], object>> {
        ["get_FileNames"] = a => path, ["get_DTE"] = a => Dte, ["get_Document"] = a => null });

    public override IMessage Invoke(IMessage msg)
    {
        var call = (IMethodCallMessage)msg;
        if (!members.TryGetValue(call.MethodName, out var member)) throw new NotImplementedException(call.MethodName);
        return new ReturnMessage(member(call.Args), null, 0, call.LogicalCallContext, call);
    }
}
