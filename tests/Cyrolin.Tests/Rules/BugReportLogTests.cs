/*
 * Records one connection warning under the Finnish culture, whose time separator is a dot, and
 * persists it for a player. It then calls Init again a minute later as a new session. Previous
 * must return the row prefixed by its UTC time in invariant HH:mm:ss.fff form and the WRN tag.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

// BugReportLog keeps its ring and folder in statics shared with the running client, so these
// tests run alone.
[CollectionDefinition("BugReportLog state", DisableParallelization = true)]
public class BugReportLogStateCollection { }

[Collection("BugReportLog state")]
public class BugReportLogTests
{
    [Fact]
    public void A_saved_connection_row_comes_back_next_session_under_a_culture_that_writes_times_with_dots()
    {
        // A fresh folder keeps files from other runs out of what Previous reads.
        string folder = Path.Combine(Path.GetTempPath(), "bug-log-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            DateTime utc = DateTime.UtcNow;
            BugReportLog.Init(folder, utc);
            // Clear empties the shared ring so that only this row is saved.
            BugReportLog.Clear();
            const string row = "[WARNING][Client][IRC_engine][tryConnecting] connect timeout after 5000 ms, host=localhost ip=127.0.0.1 port=6697";
            BugReportLog.Record(row, null, LogType.Warning, utc);
            BugReportLog.Persist("Ronja", utc);

            BugReportLog.Init(folder, utc.AddMinutes(1));
            Assert.Equal(utc.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z [WRN] " + row,
                BugReportLog.Previous("Ronja", utc.AddMinutes(1), out _));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(folder, true);
        }
    }
}
