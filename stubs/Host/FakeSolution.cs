// Stands in for the IDE's solution (SVsSolution): the open projects, their enumeration and the solution events.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

public class FakeSolution : SolutionStub
{
    public readonly List<FakeHierarchy> Projects = new List<FakeHierarchy>();
    readonly ConnectionPoint<IVsSolutionEvents> events = new ConnectionPoint<IVsSolutionEvents>(null);

    /// Opens a project in the solution and tells the advised listeners, as the IDE does when a solution opens.
    public FakeHierarchy Open(FakeHierarchy project)
    {
        Projects.Add(project);
        foreach (var s in events.Sinks) s.OnAfterOpenProject(project, 0);
        return project;
    }
    public void Close(FakeHierarchy project)
    {
        foreach (var s in events.Sinks) s.OnBeforeCloseProject(project, 0);
        Projects.Remove(project);
    }

    public override int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie) { events.Advise(pSink, out pdwCookie); return 0; }
    public override int UnadviseSolutionEvents(uint dwCookie) { events.Unadvise(dwCookie); return 0; }
    /// <summary>
    /// The enumeration flags and type guid are ignored and every listed project is given, where the
    /// real solution filters by both.
    /// </summary>
    public override int GetProjectEnum(uint grfEnumFlags, ref Guid rguidEnumOnlyThisType, out IEnumHierarchies ppenum)
    {
        ppenum = new EnumHierarchies(Projects.ToArray()); return 0;
    }
    public override int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
    {
        ppHierarchy = Projects.FirstOrDefault(p => string.Equals(p.ProjectFile, pszUniqueName, StringComparison.OrdinalIgnoreCase));
        return ppHierarchy == null ? unchecked((int)0x80070057) : 0;
    }

    class EnumHierarchies : IEnumHierarchies
    {
        readonly IVsHierarchy[] all; int at;
        public EnumHierarchies(IVsHierarchy[] all) { this.all = all; }
        public int Next(uint celt, IVsHierarchy[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && at < all.Length) rgelt[pceltFetched++] = all[at++];
            return pceltFetched == celt ? 0 : 1;
        }
        public int Skip(uint celt) { at = Math.Min(all.Length, at + (int)celt); return at < all.Length ? 0 : 1; }
        public int Reset() { at = 0; return 0; }
        public int Clone(out IEnumHierarchies ppenum) { ppenum = new EnumHierarchies(all) { at = at }; return 0; }
    }
}
