// Stands in for the IDE's component manager (SOleComponentManager): components registered for idle time get FDoIdle from the message loop.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.OLE.Interop;

public class FakeComponentManager : ComponentManagerStub
{
    class Registration { public IOleComponent Component; public OLECRINFO Info; public int LastPeriodic = int.MinValue; }
    readonly Dictionary<uint, Registration> components = new Dictionary<uint, Registration>();
    uint next = 1;

    public override int FRegisterComponent(IOleComponent piComponent, OLECRINFO[] pcrinfo, out uint pdwComponentID)
    {
        components[pdwComponentID = next++] = new Registration { Component = piComponent, Info = pcrinfo[0] };
        return 1;
    }
    public override int FRevokeComponent(uint dwComponentID) { return components.Remove(dwComponentID) ? 1 : 0; }

    /// One idle pass of the message loop: every component that asked for idle time gets FDoIdle, with
    /// the periodic flag once its interval has passed since its last periodic call.
    public void DoIdle()
    {
        foreach (var r in components.Values.ToList())
        {
            if ((r.Info.grfcrf & (uint)_OLECRF.olecrfNeedIdleTime) == 0) continue;
            int now = Environment.TickCount;
            bool periodic = (r.Info.grfcrf & (uint)_OLECRF.olecrfNeedPeriodicIdleTime) != 0 && (r.LastPeriodic == int.MinValue || unchecked(now - r.LastPeriodic) >= r.Info.uIdleTimeInterval);
            if (periodic) r.LastPeriodic = now;
            r.Component.FDoIdle(periodic ? (uint)_OLEIDLEF.oleidlefPeriodic : (uint)_OLEIDLEF.oleidlefNonPeriodic);
        }
    }
}
