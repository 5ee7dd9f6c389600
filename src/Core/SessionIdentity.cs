using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChaosNight.Core
{
    /// <summary>
    /// Facts about one connection, gathered by the plugin without judging them. Every flag
    /// defaults to false and every id to zero, so a fact left unfilled can never pass.
    /// </summary>
    public sealed class SessionPlayerIdentity
    {
        public bool HasConnection, LiveConnection, Authenticated, Ready;
        public bool HasIdentity, OwnsIdentity, SpawnedIdentity;
        public bool HasProfile, ProfileOwnsIdentity, ProfileHasSynced;
        public ulong ProfileSteamId;
        public bool IsLocal, LocalPlayerMatches;
        public ulong LocalSteamId;
        /// <summary>
        /// Remote players only: the active transport is the Steam one, and the connection address
        /// it gave, which must be the peer's Steam id in decimal.
        /// </summary>
        public bool SteamTransport;
        public string RemoteSteamAddress;
    }

    /// <summary>
    /// Decides whether connection facts identify a player by Steam id, one player or the whole
    /// party at a time. The checks run in the order of SessionIdentityStatus and the first
    /// failing one is the verdict.
    /// </summary>
    public static class SessionIdentity
    {
        static SessionIdentityStatus Check(SessionPlayerIdentity proof, out ulong player)
        {
            player = 0;
            if (proof == null || !proof.HasConnection) return SessionIdentityStatus.ConnectionMissing;
            if (!proof.LiveConnection) return SessionIdentityStatus.ConnectionReplaced;
            if (!proof.Authenticated) return SessionIdentityStatus.NotAuthenticated;
            if (!proof.Ready) return SessionIdentityStatus.NotReady;
            if (!proof.HasIdentity) return SessionIdentityStatus.IdentityMissing;
            if (!proof.OwnsIdentity) return SessionIdentityStatus.IdentityOwnershipMismatch;
            if (!proof.SpawnedIdentity) return SessionIdentityStatus.IdentityNotSpawned;
            if (!proof.HasProfile) return SessionIdentityStatus.ProfileMissing;
            if (!proof.ProfileOwnsIdentity) return SessionIdentityStatus.ProfileIdentityMismatch;
            if (proof.ProfileSteamId == 0) return SessionIdentityStatus.ProfileSteamIdMissing;
            if (proof.IsLocal)
            {
                // The host's own player is vouched for by the local client and the signed-in
                // Steam user.
                if (!proof.LocalPlayerMatches) return SessionIdentityStatus.LocalPlayerMismatch;
                if (!proof.ProfileHasSynced) return SessionIdentityStatus.LocalProfileNotSynced;
                if (proof.LocalSteamId == 0) return SessionIdentityStatus.LocalSteamIdMissing;
                if (proof.LocalSteamId != proof.ProfileSteamId) return SessionIdentityStatus.SteamIdMismatch;
            }
            else
            {
                // A remote player is vouched for only by the Steam transport's peer address; any
                // other transport's address says nothing about the Steam id.
                if (!proof.SteamTransport) return SessionIdentityStatus.UnsupportedTransport;
                ulong peer;
                if (string.IsNullOrEmpty(proof.RemoteSteamAddress) || !ulong.TryParse(proof.RemoteSteamAddress, NumberStyles.None, CultureInfo.InvariantCulture, out peer) || peer == 0)
                    return SessionIdentityStatus.SteamPeerMissing;
                if (peer != proof.ProfileSteamId) return SessionIdentityStatus.SteamIdMismatch;
            }
            player = proof.ProfileSteamId;
            return SessionIdentityStatus.Ready;
        }

        /// <summary>
        /// True with the player's Steam id only when every check passes; otherwise false and zero.
        /// </summary>
        public static bool TryResolve(SessionPlayerIdentity proof, out ulong player)
        {
            return Check(proof, out player) == SessionIdentityStatus.Ready;
        }

        /// <summary>
        /// The whole party: 1 to maximumPlayers connections, each resolved, no Steam id twice and
        /// exactly one host (local) connection. Players keeps the connection order; on failure it
        /// is an empty array and status names the first problem.
        /// </summary>
        public static bool TryRoster(List<SessionPlayerIdentity> proofs, int maximumPlayers, out ulong[] players, out SessionIdentityStatus status)
        {
            players = new ulong[0];
            if (proofs == null || proofs.Count == 0) { status = SessionIdentityStatus.NoPlayers; return false; }
            if (proofs.Count > maximumPlayers) { status = SessionIdentityStatus.TooManyPlayers; return false; }
            var ids = new List<ulong>(proofs.Count);
            int hosts = 0;
            foreach (SessionPlayerIdentity proof in proofs)
            {
                ulong id;
                status = Check(proof, out id);
                if (status != SessionIdentityStatus.Ready) return false;
                if (ids.Contains(id)) { status = SessionIdentityStatus.DuplicateSteamId; return false; }
                ids.Add(id);
                if (proof.IsLocal) hosts++;
            }
            if (hosts == 0) { status = SessionIdentityStatus.HostMissing; return false; }
            if (hosts > 1) { status = SessionIdentityStatus.MultipleHosts; return false; }
            players = ids.ToArray();
            status = SessionIdentityStatus.Ready;
            return true;
        }

        /// <summary>
        /// One short sentence per verdict, for the session controls.
        /// </summary>
        public static string HoldMessage(SessionIdentityStatus status)
        {
            switch (status)
            {
                case SessionIdentityStatus.Ready: return "Every player is identified.";
                case SessionIdentityStatus.ConnectionMissing: return "A player connection is missing.";
                case SessionIdentityStatus.ConnectionReplaced: return "A player reconnected; wait for the new connection.";
                case SessionIdentityStatus.NotAuthenticated: return "A player has not finished authenticating.";
                case SessionIdentityStatus.NotReady: return "A player is still loading.";
                case SessionIdentityStatus.IdentityMissing: return "A player has no character yet.";
                case SessionIdentityStatus.IdentityOwnershipMismatch: return "A player's character belongs to another connection.";
                case SessionIdentityStatus.IdentityNotSpawned: return "A player's character has not spawned yet.";
                case SessionIdentityStatus.ProfileMissing: return "A player has no profile yet.";
                case SessionIdentityStatus.ProfileIdentityMismatch: return "A player's profile belongs to another character.";
                case SessionIdentityStatus.ProfileSteamIdMissing: return "A player's profile has no Steam id yet.";
                case SessionIdentityStatus.LocalPlayerMismatch: return "The host's own player is not ready.";
                case SessionIdentityStatus.LocalProfileNotSynced: return "The host's profile is still syncing.";
                case SessionIdentityStatus.LocalSteamIdMissing: return "Steam is not signed in on the host.";
                case SessionIdentityStatus.SteamIdMismatch: return "A player's Steam id does not match their connection.";
                case SessionIdentityStatus.UnsupportedTransport: return "Players must be connected through Steam.";
                case SessionIdentityStatus.SteamPeerMissing: return "A player's Steam connection address is missing.";
                case SessionIdentityStatus.NoPlayers: return "No players are connected.";
                case SessionIdentityStatus.TooManyPlayers: return "Too many players are connected (32 at most).";
                case SessionIdentityStatus.DuplicateSteamId: return "Two connections share one Steam id.";
                case SessionIdentityStatus.HostMissing: return "The host is not among the connected players.";
                case SessionIdentityStatus.MultipleHosts: return "More than one connection claims to be the host.";
                default: return "The connected players could not be identified.";
            }
        }
    }
}
