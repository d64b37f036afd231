/*
 * Decides whether the local hero may join a server, based on one return record in PlayerPrefs that
 * holds a server key, a hero name and a leave time as UTC ticks. RecordLeave writes that record,
 * and ClearReturn erases it for the same hero. The ObjectHelper overload reads it back and hands
 * it to the pure overload, together with the current UTC time and a staff check against the remote
 * admin and mod team lists; staff always pass.
 */
using System;
using System.Globalization;
using UnityEngine;

/// <summary>Return pass to another server's world. It passes when staff made
/// the connection or when the same hero returns to the same server within the
/// fixed window.</summary>
public static class FullWorldPass
{
    private const string LeftKeyPreference = "fullworld.left.key";
    private const string LeftAtPreference = "fullworld.left.utc";
    private const string LeftHeroPreference = "fullworld.left.hero";

    public const double ReturnMinutes = 25.0;

    /// <summary>
    /// Server keys must match exactly and heroes ignoring case, and the return must come within 25
    /// minutes: 24 minutes away passes, 25 fails, and a leave time in the future fails too.
    /// </summary>
    public static bool Allows(string serverKey, string hero, DateTime nowUtc,
        string leftKey, string leftHero, DateTime leftAtUtc, bool staff)
    {
        if (staff)
            return true;
        if (string.IsNullOrEmpty(serverKey) || serverKey != leftKey)
            return false;
        if (string.IsNullOrEmpty(hero) ||
            !string.Equals(hero, leftHero, StringComparison.OrdinalIgnoreCase))
            return false;
        TimeSpan away = nowUtc - leftAtUtc;
        return away >= TimeSpan.Zero && away < TimeSpan.FromMinutes(ReturnMinutes);
    }

    /// <summary>One local return memory only. Another hero or server replaces
    /// it.</summary>
    public static void RecordLeave(string serverKey, string hero, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(serverKey) || string.IsNullOrEmpty(hero))
            return;
        PlayerPrefs.SetString(LeftKeyPreference, serverKey);
        PlayerPrefs.SetString(LeftHeroPreference, hero);
        // Invariant-culture ticks, so the value parses back the same under any locale.
        PlayerPrefs.SetString(LeftAtPreference,
            nowUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    public static void ClearReturn(string hero)
    {
        // A different hero, compared ignoring case, leaves the record in place.
        if (string.IsNullOrEmpty(hero) ||
            !string.Equals(hero, PlayerPrefs.GetString(LeftHeroPreference, ""),
                StringComparison.OrdinalIgnoreCase))
            return;
        PlayerPrefs.DeleteKey(LeftKeyPreference);
        PlayerPrefs.DeleteKey(LeftHeroPreference);
        PlayerPrefs.DeleteKey(LeftAtPreference);
        PlayerPrefs.Save();
    }

    /// <summary>True when the local hero may enter the server now.</summary>
    public static bool Allows(ObjectHelper owner, RemoteData.Servers server)
    {
        long tics;
        // A missing or unparsable value leaves 0, and ticks outside DateTime's range are reset to
        // 0 so the constructor cannot throw; 0 means DateTime.MinValue, far outside the window.
        long.TryParse(PlayerPrefs.GetString(LeftAtPreference, "0"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out tics);
        if (tics < DateTime.MinValue.Ticks || tics > DateTime.MaxValue.Ticks)
            tics = 0;
        string hero = Hero(owner);
        return Allows(FrontDoorSource.ServerKey(server), hero, DateTime.UtcNow,
            PlayerPrefs.GetString(LeftKeyPreference, ""),
            PlayerPrefs.GetString(LeftHeroPreference, ""),
            new DateTime(tics, DateTimeKind.Utc), Staff(owner, hero));
    }

    /// <summary>
    /// The account name comes first; the character-create hero name is the fallback.
    /// </summary>
    private static string Hero(ObjectHelper owner)
    {
        if (owner == null)
            return "";
        string account = owner.LocalAccountName();
        if (!string.IsNullOrEmpty(account))
            return account;
        return FrontDoorCharacterCreate.Get(owner).HeroName;
    }

    /// <summary>Members of the remote admin and mod teams count as staff.</summary>
    private static bool Staff(ObjectHelper owner, string hero)
    {
        variables_puller.remoteVars vars = owner != null && owner.variables_puller != null
            ? owner.variables_puller.RemoteVars : null;
        // The lowered name is looked up in either team's members; missing remote variables or an
        // empty hero mean not staff.
        string lowerHero = hero.ToLower();
        if (vars != null && lowerHero.Length > 0)
        {
            return vars.admin_team?.members?.Contains(lowerHero) == true ||
                vars.mod_team?.members?.Contains(lowerHero) == true;
        }
        return false;
    }
}
