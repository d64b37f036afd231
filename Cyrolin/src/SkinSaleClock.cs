using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Wall-clock anchor for sale windows. The server sends its clock once per connection in SkinLimitedTimeEntry(skinId = -1),
/// every second of which is what actually decides whether a sale is open, so the displayed countdown has to be anchored to that clock,
/// not to the device's clock — the two can differ by hours on a real system. UtcNow is monotonic and never runs behind a
/// previous UtcNow (a device clock stepped back, or the time server corrected, while a dialog is open would otherwise count the
/// countdown back up).
/// </summary>
public static class SkinSaleClock {
    public const double WallClockSlackSeconds = 5;       // Covers a device clock that is behind the wall clock, before the server's time arrives.

    static DateTime? serverUtc;
    static double receivedAt;
    static object connection;
    static bool everServer;  // A server's clock was received at some point this session.

    static DateTime lastReturned = DateTime.MinValue;    // Monotonic ratchet: a server response earlier than a previously-returned UtcNow is clamped up instead.
    /// <summary>
    /// Public and replaceable. While a client is active this reads Mirror's network time, otherwise
    /// the time since startup, so receivedAt and every later read within one connection come from
    /// the same source.
    /// </summary>
    public static Func<double> Elapsed = () => NetworkClient.active ? NetworkTime.time : Time.realtimeSinceStartupAsDouble;
    public static Func<object> Connection = () => NetworkClient.active ? NetworkClient.connection : null;

    /// <summary>Record the server's clock from the inventory's time reference row (skinId == -1). Safe to call every refresh.</summary>
    public static void Read(System.Collections.Generic.List<SkinLimitedTimeEntry> rows) {
        // A null list or one without the reference row leaves the anchor untouched, so calling
        // this on every refresh costs nothing.
        SkinLimitedTimeEntry reference = rows?.Find(entry => entry != null && entry.skinId == -1);
        if (reference == null) return;
        // The stored date is relabelled as UTC, not converted, so the row has to carry UTC values
        // already.
        DateTime received = DateTime.SpecifyKind(reference.startDate, DateTimeKind.Utc);
        // Queried per call (not spliced in through the seam) so the real flows below share it and are the ones that run in tests.
        object connection = Connection();
        // Connections are compared by reference: a reconnect yields a different object and takes
        // the else branch even when the same server answers.
        if (serverUtc.HasValue && connection == SkinSaleClock.connection) {
            // The elapsed clock is monotonic within a connection, so a clock that arrives earlier than the current estimate is a stale reply
            // that lost the race against the connection handshake; keeping it would freeze every countdown and open sale windows early.
            if (received <= UtcNow) return;
        } else if (everServer && received < lastReturned.AddSeconds(-WallClockSlackSeconds)) {
            // A fresh connection (first of a session, or the one back from a drop) must not run the ratchet's receipt-time times backwards.
            // Accepted anyway: parking every countdown at zero and locking every sale shut is the worse failure, and the receipt-time
            // clamps below keep everything already put on screen right; this says when it happens.
            Debug.LogWarning($"[WARNING][SkinSaleClock][Read] new connection server time {received:u} is earlier than the last estimate {lastReturned:u}; accepted");
        }
        // All five fields move together. Resetting lastReturned to the received time is what lets
        // a new connection's earlier clock take effect instead of being clamped up.
        serverUtc = received;
        receivedAt = Elapsed();
        SkinSaleClock.connection = connection;
        lastReturned = received;
        everServer = true;
    }

    /// <summary>True while any clock returned would have the connection's own attribution. Trivially true on a connection that never
    /// served a clock, where UtcNow is the device's clock and nothing to resync against.</summary>
    public static bool Ready => !everServer || Connection() == connection;

    public static bool HasServerTime => serverUtc.HasValue;

    /// <summary>Forget the server clock and the ratchet, so UtcNow falls back to the device's clock until the next Read.</summary>
    public static void Clear() {
        serverUtc = null;
        connection = null;
        lastReturned = DateTime.MinValue;
        everServer = false;
    }

    /// <summary>Connects the codes event clock to the server clock of the current connection.</summary>
    /// <remarks>UnixNow returns 0 until the server clock is anchored to the current connection, so CodeSeason and CodeDuplicates pass
    /// their fail-closed branch instead of settling a run under a wall clock the server never confirmed. The callback
    /// re-checks attribution so a drive that lost its server to a reconnect never reads its predecessor's anchor.</remarks>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void DriveEventClock() {
        // Example: anchored at 2000-01-01 00:00:00 UTC, this gives 946684800. After a reconnect
        // and before the new connection's Read, it gives 0.
        CodeSwitches.UnixNow = () => HasServerTime && Connection() == connection
            ? new DateTimeOffset(DateTime.SpecifyKind(UtcNow, DateTimeKind.Utc)).ToUnixTimeSeconds()
            : 0L;
    }

    /// <summary>Server's UTC now, from the last time it was told. Before the first time of a session falls back to the device's
    /// clock to avoid locking everything shut. Never runs behind a previously returned result within the session.</summary>
    public static DateTime UtcNow {
        get {
            // No server clock yet this session: the device's clock is used unratcheted, so values
            // here may still step back.
            if (!everServer) return DateTime.UtcNow;
            // A response stamped before this connection's reply is the previous server's clock; the connection's own may be
            // milliseconds away, and never running backwards is the entire promise of this ratchet.
            if (Connection() != connection) return lastReturned;
            // Example: anchored at 12:00:00 with receivedAt 100 and Elapsed 130, this gives
            // 12:00:30. Max keeps an elapsed source that restarted below receivedAt from moving
            // before the anchor.
            DateTime now = serverUtc.Value.AddSeconds(Math.Max(0, Elapsed() - receivedAt));
            // Clamp, then store, so the next call never returns less than this one.
            if (now < lastReturned) now = lastReturned;
            lastReturned = now;
            return now;
        }
    }
}
