/*
 * Serializable reply to a bug report submission.
 */
using System;

[Serializable]
public sealed class BugReportResponse
{
    public bool ok;
    public string status;
    public string error;
    public int issue;
}
