// Stands in for Steamworks' sign-in: the local player's Steam id, taken from a setting.
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object other) { return other is CSteamID id && Equals(id); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
    }

    public static class SteamUser
    {
        /// <summary>Stand-in only: this process's Steam id; from STEAM_ID, else 76561190000000001.</summary>
        public static ulong LocalSteamId { get; set; } =
            ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_ID"), out ulong id) ? id : 76561190000000001UL;

        public static CSteamID GetSteamID() { return new CSteamID(LocalSteamId); }
    }
}
