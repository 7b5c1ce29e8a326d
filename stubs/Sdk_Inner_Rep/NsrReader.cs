// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the read session of the AFD that every
// SDK class runs: each request fetches one line by NSR from the clock (with its last NSR and serial number).
namespace Sdk_Inner_Rep;

/// <summary>The AFD read session of an SDK object: one request, then its status, line and result</summary>
internal sealed class NsrReader
{
    private sealed record Reply(string? Line, int LastNsr, string SerialNumber);

    /// <summary>0 nothing requested, 2 a line is ready, 3 the last line is ready, 4 nothing more, 5 connection lost</summary>
    internal int Status { get; private set; }
    /// <summary>Result code of the last request (DeviceLink codes)</summary>
    internal int Result { get; private set; }
    internal string Line { get; private set; } = "";
    internal string LastNsr { get; private set; } = "";
    internal string SerialNumber { get; private set; } = "";

    /// <summary>Asks the clock for the line of an NSR; answers the request's result code</summary>
    internal int Request(DeviceLink link, int nsr)
    {
        Line = "";
        Result = link.Get<Reply>($"innerrep/afd/{nsr}", out var reply);
        if (Result != DeviceLink.Ok || reply == null)
        {
            Status = 5;
            return Result;
        }
        Line = reply.Line ?? "";
        LastNsr = reply.LastNsr.ToString();
        SerialNumber = reply.SerialNumber;
        Status = reply.Line == null ? 4 : nsr == reply.LastNsr ? 3 : 2;
        return DeviceLink.Ok;
    }

    /// <summary>Ends the read session</summary>
    internal void Finish()
    {
        Status = 0;
        Line = "";
    }
}
