/*
 * Serializable device details sent inside a bug report; PerfMax caps the perf string when the
 * request is validated.
 */
using System;

[Serializable]
public sealed class BugReportDevice
{
    public string model;
    public string os;
    public string screen;
    public string client_version;
    public string client_build;
    public string server;
    public string perf;
    public const int PerfMax = 160;
}
