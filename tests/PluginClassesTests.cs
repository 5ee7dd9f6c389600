/*
 * Unit tests for the session rules. SessionIdentity builds a roster from per-player identity
 * proofs and names the status when one is refused. SessionInput parses a day number and cash
 * amounts as a mantissa and a power-of-ten exponent, and turns such an amount back into text.
 */
using System.Collections.Generic;
using ChaosNight;
using ChaosNight.Core;
using Xunit;

namespace ChaosNight.Tests
{
    public class PluginClassesTests
    {
        static SessionPlayerIdentity Player(ulong steam, bool host)
        {
            // Every check in this proof passes. The host is local with its own Steam id, and a
            // guest comes over the Steam transport with its id as the remote address, so each test
            // changes one field to trip one status.
            return new SessionPlayerIdentity
            {
                HasConnection = true, LiveConnection = true, Authenticated = true, Ready = true,
                HasIdentity = true, OwnsIdentity = true, SpawnedIdentity = true,
                HasProfile = true, ProfileOwnsIdentity = true, ProfileHasSynced = true, ProfileSteamId = steam,
                IsLocal = host, LocalPlayerMatches = host, LocalSteamId = host ? steam : 0,
                SteamTransport = !host, RemoteSteamAddress = host ? null : steam.ToString()
            };
        }

        static SessionIdentityStatus Roster(params SessionPlayerIdentity[] proofs)
        {
            ulong[] players; SessionIdentityStatus status;
            // Besides the status, this checks that success and Ready coincide, and that a
            // successful roster holds one id per proof while a failed one is empty.
            bool ok = SessionIdentity.TryRoster(new List<SessionPlayerIdentity>(proofs), 32, out players, out status);
            Assert.Equal(ok, status == SessionIdentityStatus.Ready);
            Assert.Equal(ok ? proofs.Length : 0, players.Length);
            return status;
        }

        [Fact]
        public void IdentityNeedsSteamTransportMatchingIdsUniquePlayersAndOneHost()
        {
            Assert.Equal(SessionIdentityStatus.Ready, Roster(Player(10, true), Player(20, false)));
            var wrongTransport = Player(20, false); wrongTransport.SteamTransport = false;
            Assert.Equal(SessionIdentityStatus.UnsupportedTransport, Roster(Player(10, true), wrongTransport));
            // A remote address of 21 against the profile's id 20 is a mismatch.
            var remoteMismatch = Player(20, false); remoteMismatch.RemoteSteamAddress = "21";
            Assert.Equal(SessionIdentityStatus.SteamIdMismatch, Roster(Player(10, true), remoteMismatch));
            // For the host, the local Steam id must match; here it is 11 against 10.
            var hostMismatch = Player(10, true); hostMismatch.LocalSteamId = 11;
            Assert.Equal(SessionIdentityStatus.SteamIdMismatch, Roster(hostMismatch));
            Assert.Equal(SessionIdentityStatus.DuplicateSteamId, Roster(Player(10, true), Player(20, false), Player(20, false)));
            Assert.Equal(SessionIdentityStatus.HostMissing, Roster(Player(20, false)));
            Assert.Equal(SessionIdentityStatus.NoPlayers, Roster());
            ulong id;
            // On failure TryResolve still sets id, to 0.
            Assert.False(SessionIdentity.TryResolve(wrongTransport, out id));
            Assert.Equal(0UL, id);
            Assert.True(SessionIdentity.TryResolve(Player(20, false), out id));
            Assert.Equal(20UL, id);
        }

        [Fact]
        public void DayIsAWholeNumberFromOneTo9999()
        {
            int day;
            // Surrounding spaces are allowed and 9999 is the upper bound. Any sign, fraction,
            // exponent or letters are refused, as are 0 and 10000.
            Assert.True(SessionInput.TryDay(" 12 ", out day));
            Assert.Equal(12, day);
            Assert.True(SessionInput.TryDay("9999", out day));
            foreach (string bad in new[] { null, "", "0", "10000", "1.5", "-3", "+3", "1e3", "day" })
                Assert.False(SessionInput.TryDay(bad, out day), bad);
        }

        [Fact]
        public void CashReadsPlainAndSuffixedDecimalsAndRefusesOtherForms()
        {
            double mantissa; long exponent;
            // The amount is normalised to one digit before the point, so 1000 becomes 1.0 with
            // exponent 3 and 0.05 becomes 5.0 with exponent -2. K adds 3 to the exponent, a
            // lowercase m adds 6, and zero comes back as (0, 0).
            Assert.True(SessionInput.TryCash("1000", out mantissa, out exponent));
            Assert.Equal((1.0, 3L), (mantissa, exponent));
            Assert.True(SessionInput.TryCash("1.5K", out mantissa, out exponent));
            Assert.Equal((1.5, 3L), (mantissa, exponent));
            Assert.True(SessionInput.TryCash("2m", out mantissa, out exponent));
            Assert.Equal((2.0, 6L), (mantissa, exponent));
            Assert.True(SessionInput.TryCash("0.05", out mantissa, out exponent));
            Assert.Equal((5.0, -2L), (mantissa, exponent));
            Assert.True(SessionInput.TryCash("0", out mantissa, out exponent));
            Assert.Equal((0.0, 0L), (mantissa, exponent));
            // Refused forms include a sign, digit grouping, spaces, an exponent, a second point or
            // suffix, a currency sign and a suffix without digits.
            foreach (string bad in new[] { null, "", "K", "-5", "1,000", "1 000", "1e3", "1.2.3", "1.5KK", "$5" })
                Assert.False(SessionInput.TryCash(bad, out mantissa, out exponent), bad);
        }

        [Fact]
        public void CashTextReadsBackToTheSameAmount()
        {
            // Each round trip must be exact, including a 17-digit mantissa at exponent 40 and a
            // negative exponent.
            foreach (var amount in new[] { (1.5, 6L), (2.0, 13L), (1.2345678901234567, 40L), (7.25, 0L), (3.0, -3L), (0.0, 0L) })
            {
                string text; double mantissa; long exponent;
                Assert.True(SessionInput.TryCashText(amount.Item1, amount.Item2, out text));
                Assert.True(SessionInput.TryCash(text, out mantissa, out exponent), text);
                Assert.Equal(amount, (mantissa, exponent));
            }
            string none;
            // Negative and NaN mantissas get no text.
            Assert.False(SessionInput.TryCashText(-1, 0, out none));
            Assert.False(SessionInput.TryCashText(double.NaN, 0, out none));
        }
    }
}
