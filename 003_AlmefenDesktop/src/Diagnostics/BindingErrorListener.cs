/*
 * A TraceListener that keeps only Error and Critical trace events in Errors and drops plain Write
 * and WriteLine output. The format overload formats its arguments with the invariant culture and
 * forwards to the message overload, so both paths apply the same filter.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Almefen.Desktop.Diagnostics;

/// <summary>Collects error and critical trace messages.</summary>
internal sealed class BindingErrorListener : TraceListener
{
    public List<string> Errors { get; } = new List<string>();

    public override void Write(string message){}

    public override void WriteLine(string message){}

    public override void TraceEvent(TraceEventCache eventCache,string source,TraceEventType eventType,int id,string message)
    {
        if(eventType==TraceEventType.Error||eventType==TraceEventType.Critical)Errors.Add(message);
    }

    public override void TraceEvent(TraceEventCache eventCache,string source,TraceEventType eventType,int id,string format,params object[] args)=>
        TraceEvent(eventCache,source,eventType,id,string.Format(CultureInfo.InvariantCulture,format,args));
}
