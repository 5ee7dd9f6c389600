/*
 * Keeps per-player, per-game wagering statistics in a scientific-notation amount type, so cash far
 * beyond the range of a double can still be summed and compared. StatsAmount holds a mantissa
 * normalized into [1,10) with a bounded long exponent. StatsLedger applies each paid settlement by
 * building a replacement row, rejects duplicates by receipt id and by per-stream sequence, and
 * mirrors its serializable StatsState in lookup collections that Restore rebuilds. Validate checks
 * a whole state's cross-field invariants whenever a ledger is constructed or restored. Two Harmony
 * patches track which GameBase is inside its Payout call and clear pending wagers when game
 * results are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ChaosNight {
	/// <summary>
	/// The value is Mantissa × 10^Exponent. In the normalized form either both fields are zero or
	/// |Mantissa| lies in [1,10), and every operation runs Require on its inputs before using them.
	/// </summary>
	[Serializable]
	public struct StatsAmount {
		public const long MaximumExponent = 1000000064L;
		/// <summary>
		/// Rounding the mantissa to 14 decimal places leaves 15 significant digits, the precision
		/// that Add and Compare are built around.
		/// </summary>
		private const double PrecisionScale = 100000000000000.0;
		public static readonly StatsAmount Zero = new StatsAmount(0.0, 0L);

		public double Mantissa;
		public long Exponent;

		/// <summary>
		/// Shifts the mantissa one decimal place at a time and adjusts the exponent to match. For
		/// example, (1234.5, 0) becomes (1.2345, 3) and (-0.05, 0) becomes (-5, -2). A zero
		/// mantissa always becomes (0, 0), whatever exponent was passed.
		/// </summary>
		public StatsAmount(double mantissa, long exponent) {
			if(double.IsNaN(mantissa) || double.IsInfinity(mantissa) || exponent < -MaximumExponent || exponent > MaximumExponent) {
				throw new ArgumentException("Invalid statistics cash amount.");
			}
			if(mantissa == 0) { Mantissa = 0; Exponent = 0; return; }
			while(Math.Abs(mantissa) >= 10.0) { mantissa /= 10.0; exponent++; }
			while(Math.Abs(mantissa) < 1.0) { mantissa *= 10.0; exponent--; }
			// Rounding can carry 9.999999999999999 up to 10.0, so the next line renormalizes once
			// more.
			mantissa = Math.Round(mantissa * PrecisionScale) / PrecisionScale;
			if(Math.Abs(mantissa) >= 10.0) { mantissa /= 10.0; exponent++; }
			// This is checked again after normalization because shifting can carry an in-range
			// input exponent past the bound.
			if(exponent < -MaximumExponent || exponent > MaximumExponent) {
				throw new OverflowException("Statistics cash exponent is outside its bound.");
			}
			Mantissa = mantissa;
			Exponent = exponent;
		}

		/// <summary>
		/// Because zero must be exactly (0, 0), a default StatsAmount counts as a valid zero. This
		/// is why the amount fields of a new StatsRow need no initializer.
		/// </summary>
		public static bool IsValid(StatsAmount value) {
			return !double.IsNaN(value.Mantissa) && !double.IsInfinity(value.Mantissa) &&
				value.Exponent >= -MaximumExponent && value.Exponent <= MaximumExponent &&
				(value.Mantissa == 0 ? value.Exponent == 0 :
					Math.Abs(value.Mantissa) >= 1 && Math.Abs(value.Mantissa) < 10);
		}
		private static void Require(StatsAmount value) {
			if(!IsValid(value)) { throw new ArgumentException("Statistics cash is not normalized."); }
		}
		/// <summary>
		/// Orders by sign first, then by exponent, then by mantissa. Mantissas within 1e-14 count
		/// as equal. For negatives the magnitude result is flipped, so -2e5 versus -3e5 gives
		/// magnitude -1, which becomes +1.
		/// </summary>
		public static int Compare(StatsAmount left, StatsAmount right) {
			Require(left); Require(right);
			int leftSign = Math.Sign(left.Mantissa), rightSign = Math.Sign(right.Mantissa);
			if(leftSign != rightSign) { return leftSign.CompareTo(rightSign); }
			if(leftSign == 0) { return 0; }
			int magnitude = left.Exponent != right.Exponent ? left.Exponent.CompareTo(right.Exponent) :
				Math.Abs(Math.Abs(left.Mantissa) - Math.Abs(right.Mantissa)) < 0.00000000000001 ? 0 :
				Math.Abs(left.Mantissa).CompareTo(Math.Abs(right.Mantissa));
			return leftSign < 0 ? -magnitude : magnitude;
		}
		/// <summary>
		/// Scales the operand with the smaller exponent to the larger exponent. For example, 3e400
		/// + 5e399 has a gap of 1, giving 3 + 0.5 = 3.5e400. At a gap of 15 or more the smaller
		/// term lies below the 15-digit precision and is dropped. An exact cancellation produces
		/// (0, 0) through the constructor.
		/// </summary>
		public static StatsAmount Add(StatsAmount left, StatsAmount right) {
			Require(left); Require(right);
			if(left.Mantissa == 0) { return right; }
			if(right.Mantissa == 0) { return left; }
			if(left.Exponent < right.Exponent) { StatsAmount swap = left; left = right; right = swap; }
			long gap = left.Exponent - right.Exponent;
			return gap >= 15 ? left : new StatsAmount(
				left.Mantissa + right.Mantissa * Math.Pow(10, -gap), left.Exponent);
		}
		/// <summary>
		/// Right is a struct parameter, so flipping its sign does not affect the caller. Left is
		/// checked inside Add.
		/// </summary>
		public static StatsAmount Subtract(StatsAmount left, StatsAmount right) {
			Require(right); right.Mantissa = -right.Mantissa; return Add(left, right);
		}
		/// <summary>
		/// Normalizes the factor first, so the product of the two mantissas lies in [1,100) before
		/// the constructor renormalizes it. A NaN or infinite factor throws ArgumentException from
		/// that constructor.
		/// </summary>
		public static StatsAmount Multiply(StatsAmount value, double factor) {
			Require(value);
			StatsAmount scale = new StatsAmount(factor, 0);
			return value.Mantissa == 0 || scale.Mantissa == 0 ? Zero :
				new StatsAmount(value.Mantissa * scale.Mantissa, value.Exponent + scale.Exponent);
		}
		// Exact normalized comparison for value >= basis * multiple.
		public static bool AtLeastMultiple(StatsAmount value, StatsAmount basis, double multiple) {
			Require(value); Require(basis);
			if(value.Mantissa < 0 || basis.Mantissa <= 0 || double.IsNaN(multiple) ||
				double.IsInfinity(multiple) || multiple < 0) {
				throw new ArgumentException("A payout threshold needs nonnegative payout and positive stake.");
			}
			// A zero multiple is met by any nonnegative value. A zero value cannot meet a positive
			// multiple because the basis must be positive.
			if(multiple == 0) { return true; }
			if(value.Mantissa == 0) { return false; }
			StatsAmount scale = new StatsAmount(multiple, 0);
			// The threshold is normalized and rounded the same way the constructor does it, so a
			// value built with the constructor from the same digits lands on the same mantissa and
			// exponent.
			double threshold = basis.Mantissa * scale.Mantissa;
			long exponent = basis.Exponent + scale.Exponent;
			while(threshold >= 10) { threshold /= 10; exponent++; }
			threshold = Math.Round(threshold * PrecisionScale) / PrecisionScale;
			if(threshold >= 10) { threshold /= 10; exponent++; }
			// Both sides are normalized, so differing exponents decide the result alone. In the
			// self-test, a bet of 1e400 times 3 gives threshold (3, 400), and a payout of (3, 400)
			// then passes on the mantissa test.
			if(value.Exponent != exponent) { return value.Exponent > exponent; }
			// The serialized mantissa keeps 15 significant decimal digits. The
			// small tolerance rejects only values below that representation.
			return value.Mantissa >= threshold || Math.Abs(value.Mantissa - threshold) < 0.00000000000001;
		}
	}

	/// <summary>
	/// One paid game result, as submitted to ApplyPaidSettlement. That method requires valid ids, a
	/// positive Sequence, a positive Bet and a nonnegative Payout.
	/// </summary>
	[Serializable]
	public sealed class StatsSettlement {
		public string ReceiptId, RunId, Stream, PlayerName;
		public long Sequence;
		public ulong Player;
		public int Game;
		public StatsAmount Bet, Payout;
	}
	/// <summary>
	/// Running totals for one (Player, Game) pair. Validate requires that Wins + Losses + Ties
	/// equals Plays, that Net equals GrossProfit − GrossLoss, and that at most one current streak
	/// is nonzero.
	/// </summary>
	[Serializable]
	public sealed class StatsRow {
		public ulong Player;
		public int Game;
		// Display name of the player for the in-game UI.
		public string PlayerName = "";
		public long Plays, Wins, Losses, Ties, BigWins;
		public StatsAmount Wager, Payout, Net, GrossProfit, GrossLoss, LargestNetWin,
			LargestStake;
		public long WinStreak, LossStreak, BestWinStreak, BestLossStreak;
	}
	/// <summary>
	/// Records the highest sequence accepted on a stream. Later settlements on that stream must
	/// carry a larger one.
	/// </summary>
	[Serializable]
	public sealed class StatsStreamState {
		public string Stream;
		public long Sequence;
	}
	/// <summary>
	/// A nonzero Owner means lifetime statistics for that one player with an empty RunId. Owner 0
	/// means current-run statistics tied to a valid RunId. Revision counts accepted settlements and
	/// must equal the sum of all rows' Plays.
	/// </summary>
	[Serializable]
	public sealed class StatsState {
		public int Schema = 1;
		public ulong Owner;
		public string RunId = "";
		public long Revision;
		public List<StatsRow> Rows = new List<StatsRow>();
		public List<StatsStreamState> Streams = new List<StatsStreamState>();
		public List<string> Receipts = new List<string>();
	}
	/// <summary>
	/// The rows, streams, receipts and players collections index the lists in State.
	/// ApplyPaidSettlement and Restore update both sides together, so any other change to State
	/// would leave the indexes stale.
	/// </summary>
	public sealed class StatsLedger {
		/// <summary>
		/// Validate bounds the row count at MaximumPlayers × NativeGameTypes = 544.
		/// </summary>
		public const int MaximumPlayers = 32, NativeGameTypes = 17, MaximumReceipts = 2048,
			MaximumStreams = 128, MaximumIdLength = 128, MaximumNameLength = 64;
		public readonly StatsState State;
		private readonly Dictionary<string, StatsRow> rows = new Dictionary<string, StatsRow>(StringComparer.Ordinal);
		private readonly Dictionary<string, StatsStreamState> streams = new Dictionary<string, StatsStreamState>(StringComparer.Ordinal);
		private readonly HashSet<string> receipts = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<ulong> players = new HashSet<ulong>();

		/// <summary>
		/// Validate rejects owner 0 with an empty run id and a nonzero owner with a non-empty one,
		/// so callers must pick exactly one scope.
		/// </summary>
		public StatsLedger(ulong owner, string runId) {
			State = new StatsState { Owner = owner, RunId = runId ?? "" };
			Validate(State);
		}
		/// <summary>
		/// Accepts 1 to 128 characters, each printable ASCII from '!' (33) to '~' (126). Spaces are
		/// therefore rejected.
		/// </summary>
		public static bool ValidId(string value) {
			if(string.IsNullOrEmpty(value) || value.Length > MaximumIdLength) { return false; }
			foreach(char character in value) { if(character < 33 || character > 126) { return false; } }
			return true;
		}
		/// <summary>
		/// Drops control characters and keeps at most 64 of the rest. Validate requires stored
		/// names to be unchanged by this method.
		/// </summary>
		public static string CleanName(string value) {
			if(string.IsNullOrEmpty(value)) { return ""; }
			// Discard controls and bound lengths.
			StringBuilder cleaned = new StringBuilder(Math.Min(value.Length, MaximumNameLength));
			foreach(char character in value) {
				if(char.IsControl(character)) { continue; }
				if(cleaned.Length == MaximumNameLength) { break; }
				cleaned.Append(character);
			}
			// Never split a surrogate pair.
			if(cleaned.Length > 0 && char.IsHighSurrogate(cleaned[cleaned.Length - 1])) {
				cleaned.Length -= 1;
			}
			return cleaned.ToString();
		}
		/// <summary>
		/// Builds a culture-invariant key such as "42/3" for player 42, game 3.
		/// </summary>
		private static string Key(ulong player, int game) {
			return player.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
				game.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Reports rejection through reason and a false return. Checks run in order: shape, owner
		/// or run scope, duplicate, player bound, then revision bound. Nothing in State changes
		/// until Advance has succeeded.
		/// </summary>
		public bool ApplyPaidSettlement(StatsSettlement settlement, out string reason) {
			reason = "Invalid paid settlement.";
			if(settlement == null || !ValidId(settlement.ReceiptId) || !ValidId(settlement.RunId) ||
				!ValidId(settlement.Stream) || settlement.Sequence <= 0 || settlement.Player == 0 ||
				settlement.Game < 0 || settlement.Game >= NativeGameTypes ||
				!StatsAmount.IsValid(settlement.Bet) || settlement.Bet.Mantissa <= 0 ||
				!StatsAmount.IsValid(settlement.Payout) || settlement.Payout.Mantissa < 0) {
				return false;
			}
			// A lifetime ledger accepts only its owner's settlements and does not compare their
			// RunId.
			if(State.Owner != 0 && State.Owner != settlement.Player) {
				reason = "Lifetime statistics belong to the local player only.";
				return false;
			}
			if(State.Owner == 0 && !string.Equals(State.RunId, settlement.RunId, StringComparison.Ordinal)) {
				reason = "Settlement belongs to another run.";
				return false;
			}
			StatsStreamState cursor;
			// Duplicate detection covers only the receipts and stream cursors still retained,
			// which are bounded below at 2048 and 128.
			if(receipts.Contains(settlement.ReceiptId) ||
				(streams.TryGetValue(settlement.Stream, out cursor) && settlement.Sequence <= cursor.Sequence)) {
				reason = "Settlement was already counted or is older than this stream.";
				return false;
			}
			// Counts distinct players across all rows, so a new player is refused once 32 are
			// present.
			if(!players.Contains(settlement.Player) && players.Count >= MaximumPlayers) {
				reason = "Current-run player bound reached.";
				return false;
			}
			// Checked up front because Revision is incremented at the end, after the state has
			// already been changed.
			if(State.Revision == long.MaxValue) { reason = "Statistics revision bound reached."; return false; }

			// Build the next immutable row first so arithmetic and counter
			// overflow cannot acknowledge or partially publish a settlement.
			string key = Key(settlement.Player, settlement.Game);
			StatsRow existing;
			rows.TryGetValue(key, out existing);
			StatsRow next;
			try { next = Advance(existing, settlement); }
			catch(OverflowException) { reason = "Statistics amount or counter bound reached."; return false; }
			catch(ArgumentException) { reason = "Statistics amount or counter bound reached."; return false; }
			// An existing row is replaced at the same position in the list, so row order stays
			// stable.
			if(existing == null) { State.Rows.Add(next); } else { State.Rows[State.Rows.IndexOf(existing)] = next; }
			rows[key] = next;
			players.Add(settlement.Player);

			// Streams are kept in least-recently-updated order. A stream that is touched moves to
			// the end, and when 128 are held the front one is evicted before a new stream is
			// added.
			if(!streams.TryGetValue(settlement.Stream, out cursor)) {
				if(State.Streams.Count == MaximumStreams) {
					streams.Remove(State.Streams[0].Stream); State.Streams.RemoveAt(0);
				}
				cursor = new StatsStreamState { Stream = settlement.Stream };
				State.Streams.Add(cursor); streams.Add(cursor.Stream, cursor);
			} else {
				State.Streams.Remove(cursor); State.Streams.Add(cursor);
			}
			cursor.Sequence = settlement.Sequence;
			// Receipts form a first-in, first-out window of the last 2048 ids. This matches
			// Validate's rule that Receipts.Count equals min(Revision, 2048).
			if(State.Receipts.Count == MaximumReceipts) { receipts.Remove(State.Receipts[0]); State.Receipts.RemoveAt(0); }
			State.Receipts.Add(settlement.ReceiptId); receipts.Add(settlement.ReceiptId);
			State.Revision++;
			reason = "Paid settlement counted.";
			return true;
		}
		/// <summary>
		/// Works on a copy, so a checked overflow or an amount-bound exception leaves the published
		/// row untouched.
		/// </summary>
		private static StatsRow Advance(StatsRow existing, StatsSettlement settlement) {
			StatsRow row = existing == null ? new StatsRow { Player = settlement.Player, Game = settlement.Game } : Copy(existing);
			row.PlayerName = CleanName(settlement.PlayerName);
			StatsAmount net = StatsAmount.Subtract(settlement.Payout, settlement.Bet);
			row.Plays = checked(row.Plays + 1L);
			// Example: a bet of 10 with a payout of 10 gives a zero net, which counts as a tie and
			// resets both current streaks.
			if(net.Mantissa > 0) {
				row.Wins = checked(row.Wins + 1L);
				row.WinStreak = checked(row.WinStreak + 1L); row.LossStreak = 0;
				row.BestWinStreak = Math.Max(row.BestWinStreak, row.WinStreak);
			} else if(net.Mantissa < 0) {
				row.Losses = checked(row.Losses + 1L);
				row.LossStreak = checked(row.LossStreak + 1L); row.WinStreak = 0;
				row.BestLossStreak = Math.Max(row.BestLossStreak, row.LossStreak);
			} else { row.Ties = checked(row.Ties + 1L); row.WinStreak = 0; row.LossStreak = 0; }
			// A big win needs a payout of at least 3× the bet. A bet of 100 qualifies with a
			// payout of 300 but not with 299. Since such a payout always exceeds the bet, BigWins
			// never exceeds Wins.
			if(StatsAmount.AtLeastMultiple(settlement.Payout, settlement.Bet, 3.0)) {
				row.BigWins = checked(row.BigWins + 1L);
			}
			row.Wager = StatsAmount.Add(row.Wager, settlement.Bet);
			row.Payout = StatsAmount.Add(row.Payout, settlement.Payout);
			if(net.Mantissa > 0) { row.GrossProfit = StatsAmount.Add(row.GrossProfit, net); }
			else if(net.Mantissa < 0) {
				// net is a local copy; its sign is flipped so that GrossLoss accumulates a
				// positive magnitude.
				net.Mantissa = -net.Mantissa; row.GrossLoss = StatsAmount.Add(row.GrossLoss, net);
			}
			// Net is recomputed from the gross totals rather than accumulated, so Validate's
			// equality check holds exactly.
			row.Net = StatsAmount.Subtract(row.GrossProfit, row.GrossLoss);
			StatsAmount settlementNet = StatsAmount.Subtract(settlement.Payout, settlement.Bet);
			// LargestNetWin starts at zero, so only a positive net can replace it.
			if(StatsAmount.Compare(settlementNet, row.LargestNetWin) > 0) { row.LargestNetWin = settlementNet; }
			if(StatsAmount.Compare(settlement.Bet, row.LargestStake) > 0) { row.LargestStake = settlement.Bet; }
			return row;
		}
		/// <summary>
		/// Player 0 selects all players and game -1 selects all games. Current streaks are copied
		/// only when exactly one row can match. PlayerName comes from the last matching row.
		/// </summary>
		public StatsRow Summarize(ulong player, int game) {
			if(game < -1 || game >= NativeGameTypes) { throw new ArgumentException("Unknown native statistics game."); }
			StatsRow total = new StatsRow { Player = player, Game = game };
			foreach(StatsRow row in State.Rows) {
				if((player != 0 && row.Player != player) || (game >= 0 && row.Game != game)) { continue; }
				total.Plays = checked(total.Plays + row.Plays);
				total.Wins = checked(total.Wins + row.Wins);
				total.Losses = checked(total.Losses + row.Losses);
				total.Ties = checked(total.Ties + row.Ties);
				total.BigWins = checked(total.BigWins + row.BigWins);
				total.Wager = StatsAmount.Add(total.Wager, row.Wager);
				total.Payout = StatsAmount.Add(total.Payout, row.Payout);
				total.GrossProfit = StatsAmount.Add(total.GrossProfit, row.GrossProfit);
				total.GrossLoss = StatsAmount.Add(total.GrossLoss, row.GrossLoss);
				if(StatsAmount.Compare(row.LargestNetWin, total.LargestNetWin) > 0) { total.LargestNetWin = row.LargestNetWin; }
				if(StatsAmount.Compare(row.LargestStake, total.LargestStake) > 0) { total.LargestStake = row.LargestStake; }
				total.BestWinStreak = Math.Max(total.BestWinStreak, row.BestWinStreak);
				total.BestLossStreak = Math.Max(total.BestLossStreak, row.BestLossStreak);
				if(player != 0) { total.PlayerName = row.PlayerName; }
				if(player != 0 && game >= 0) { total.WinStreak = row.WinStreak; total.LossStreak = row.LossStreak; }
			}
			total.Net = StatsAmount.Subtract(total.GrossProfit, total.GrossLoss);
			return total;
		}
		/// <summary>
		/// Deep-copies rows and cursors so the copy can be serialized elsewhere while this ledger
		/// keeps changing.
		/// </summary>
		public StatsState Snapshot() {
			StatsState copy = new StatsState { Schema = State.Schema, Owner = State.Owner, RunId = State.RunId, Revision = State.Revision };
			foreach(StatsRow row in State.Rows) { copy.Rows.Add(Copy(row)); }
			foreach(StatsStreamState cursor in State.Streams) { copy.Streams.Add(new StatsStreamState { Stream = cursor.Stream, Sequence = cursor.Sequence }); }
			copy.Receipts.AddRange(State.Receipts);
			return copy;
		}
		public static string SelfTest() {
			// Uses a lifetime ledger whose owner is 1, so the settlement's RunId is not compared.
			// Exponent 400 lies beyond the range of a double and exercises the scaled arithmetic
			// and the exact 3× boundary.
			StatsLedger ledger = new StatsLedger(1, "");
			string reason = "";
			bool accepted = ledger.ApplyPaidSettlement(new StatsSettlement {
				ReceiptId = "selftest:1", RunId = "selftest-run", Stream = "selftest", Sequence = 1,
				Player = 1, Game = 0, Bet = new StatsAmount(1, 400), Payout = new StatsAmount(3, 400) }, out reason);
			StatsRow total = ledger.Summarize(1, -1);
			if(!accepted || total.BigWins != 1 || total.GrossProfit.Exponent != 400) {
				throw new InvalidOperationException("Statistics large-cash or 3x payout policy failed.");
			}
			Validate(ledger.Snapshot());
			return "PASS: paid settlement/3x big-win/large-cash statistics policy";
		}
		/// <summary>
		/// Throws without changing anything if the state is invalid or belongs to another owner or
		/// run.
		/// </summary>
		public void Restore(StatsState state) {
			Validate(state);
			if(state.Owner != State.Owner || !string.Equals(state.RunId, State.RunId, StringComparison.Ordinal)) { throw new ArgumentException("Statistics owner or run differs."); }
			// Copies everything before clearing, so Restore(State) with the ledger's own state
			// object does not wipe its own source.
			List<StatsRow> savedRows = new List<StatsRow>(); foreach(StatsRow row in state.Rows) { savedRows.Add(Copy(row)); }
			List<StatsStreamState> savedStreams = new List<StatsStreamState>();
			foreach(StatsStreamState cursor in state.Streams) { savedStreams.Add(new StatsStreamState { Stream = cursor.Stream, Sequence = cursor.Sequence }); }
			List<string> savedReceipts = new List<string>(state.Receipts);
			State.Schema = state.Schema; State.Revision = state.Revision;
			State.Rows.Clear(); State.Streams.Clear(); State.Receipts.Clear();
			rows.Clear(); streams.Clear(); receipts.Clear(); players.Clear();
			foreach(StatsRow row in savedRows) { State.Rows.Add(row); rows.Add(Key(row.Player, row.Game), row); players.Add(row.Player); }
			foreach(StatsStreamState cursor in savedStreams) { State.Streams.Add(cursor); streams.Add(cursor.Stream, cursor); }
			foreach(string receipt in savedReceipts) { State.Receipts.Add(receipt); receipts.Add(receipt); }
		}
		/// <summary>
		/// Throws ArgumentException on the first broken rule. Bounds and scope are checked first,
		/// then each row, then the journal totals, streams and receipts.
		/// </summary>
		public static void Validate(StatsState state) {
			if(state == null || state.Schema != 1 || state.Revision < 0 || state.RunId == null ||
				(state.Owner == 0 ? !ValidId(state.RunId) : state.RunId.Length != 0) ||
				state.Rows == null || state.Rows.Count > MaximumPlayers * NativeGameTypes ||
				state.Streams == null || state.Streams.Count > MaximumStreams ||
				state.Receipts == null || state.Receipts.Count > MaximumReceipts) {
				throw new ArgumentException("Invalid statistics state bounds or scope.");
			}
			HashSet<string> rowKeys = new HashSet<string>(StringComparer.Ordinal);
			HashSet<string> streamKeys = new HashSet<string>(StringComparer.Ordinal);
			HashSet<string> receiptKeys = new HashSet<string>(StringComparer.Ordinal);
			HashSet<ulong> rowPlayers = new HashSet<ulong>();
			long playTotal = 0;
			foreach(StatsRow row in state.Rows) {
				if(row == null || row.Player == 0 ||
					(state.Owner != 0 && row.Player != state.Owner) || row.Game < 0 ||
					row.Game >= NativeGameTypes || !rowKeys.Add(Key(row.Player, row.Game)) ||
					row.PlayerName == null || row.PlayerName != CleanName(row.PlayerName) ||
					row.Plays < 0 || row.Wins < 0 || row.Losses < 0 || row.Ties < 0 ||
					row.BigWins < 0 || row.Wins > row.Plays || row.Losses > row.Plays - row.Wins ||
					row.Ties != row.Plays - row.Wins - row.Losses || row.BigWins > row.Wins ||
					row.WinStreak < 0 || row.LossStreak < 0 || row.BestWinStreak < row.WinStreak ||
					row.BestLossStreak < row.LossStreak || row.BestWinStreak > row.Wins ||
					row.BestLossStreak > row.Losses || row.WinStreak != 0 && row.LossStreak != 0 ||
					!Nonnegative(row.Wager) || !Nonnegative(row.Payout) || !Nonnegative(row.GrossProfit) ||
					!Nonnegative(row.GrossLoss) || !Nonnegative(row.LargestNetWin) ||
					!Nonnegative(row.LargestStake) || !StatsAmount.IsValid(row.Net) ||
					StatsAmount.Compare(row.Net, StatsAmount.Subtract(row.GrossProfit, row.GrossLoss)) != 0 ||
					StatsAmount.Compare(row.LargestStake, row.Wager) > 0 ||
					StatsAmount.Compare(row.LargestNetWin, row.GrossProfit) > 0) {
					throw new ArgumentException("Invalid statistics aggregate row.");
				}
				rowPlayers.Add(row.Player);
				// Every stored row must hold at least one play, and the running total may never
				// pass Revision.
				if(row.Plays == 0 || row.Plays > state.Revision - playTotal) { throw new ArgumentException("Statistics play totals exceed revision."); }
				playTotal += row.Plays;
			}
			if(rowPlayers.Count > MaximumPlayers) {
				throw new ArgumentException("Too many statistics players.");
			}
			// Example: at Revision 3000 exactly 2048 receipts must be present. Streams must be
			// empty exactly when Revision is 0.
			if(playTotal != state.Revision ||
				state.Receipts.Count != Math.Min(state.Revision, MaximumReceipts) ||
				state.Revision == 0 && state.Streams.Count != 0 ||
				state.Revision > 0 && state.Streams.Count == 0) {
				throw new ArgumentException("Statistics journal and aggregate totals differ.");
			}
			foreach(StatsStreamState cursor in state.Streams) {
				if(cursor == null || !ValidId(cursor.Stream) || cursor.Sequence <= 0 ||
					!streamKeys.Add(cursor.Stream)) { throw new ArgumentException("Invalid statistics stream."); }
			}
			foreach(string receipt in state.Receipts) {
				if(!ValidId(receipt) || !receiptKeys.Add(receipt)) { throw new ArgumentException("Invalid statistics receipt."); }
			}
		}
		private static bool Nonnegative(StatsAmount amount) {
			return StatsAmount.IsValid(amount) && amount.Mantissa >= 0;
		}
		/// <summary>
		/// Copies field by field. The StatsAmount fields are structs, so they are copied by value.
		/// </summary>
		private static StatsRow Copy(StatsRow row) {
			return new StatsRow {
				Player = row.Player, Game = row.Game, PlayerName = row.PlayerName, Plays = row.Plays,
				Wins = row.Wins, Losses = row.Losses, Ties = row.Ties, BigWins = row.BigWins,
				Wager = row.Wager, Payout = row.Payout, Net = row.Net, GrossProfit = row.GrossProfit,
				GrossLoss = row.GrossLoss, LargestNetWin = row.LargestNetWin,
				LargestStake = row.LargestStake, WinStreak = row.WinStreak,
				LossStreak = row.LossStreak, BestWinStreak = row.BestWinStreak,
				BestLossStreak = row.BestLossStreak
			};
		}
	}
	/// <summary>
	/// Patches every method named Payout that GameBase declares itself. Prefix saves the previous
	/// context and installs the current instance, and Finalizer restores the saved value even when
	/// an exception escapes, so nested Payout calls unwind to their outer instance.
	/// </summary>
	[HarmonyPatch]
	static class StatsPayoutScopePatch {
		static IEnumerable<MethodBase> TargetMethods() {
			foreach(MethodInfo method in AccessTools.GetDeclaredMethods(typeof(GameBase))) {
				// Exact names keep other helpers outside scope.
				if(method.Name == "Payout") { yield return method; }
			}
		}
		static void Prefix(GameBase __instance, out GameBase __state) {
			// Restore the exact unwind target, including nested results.
			__state = Plugin.StatsResultContext;
			Plugin.StatsResultContext = __instance;
		}
		// Null-safe: a reentrant/overlapped result unwind may arrive after
		// the prefix state was cleared, and must never throw a NRE here.
		static Exception Finalizer(Exception __exception, GameBase __state) {
			// Returning the exception unchanged lets it propagate as before.
			Plugin.StatsResultContext = __state; return __exception;
		}
	}
	[HarmonyPatch(typeof(GameResultsManager), "ClearResults")]
	static class StatsClearWagersPatch {
		/// <summary>
		/// Pending wager charges are discarded before the native results are cleared.
		/// </summary>
		static void Prefix() { if(Plugin.Instance != null) { Plugin.Instance.ClearStatsWagers(); } }
	}
	[Serializable]
	internal sealed class StatsFileEnvelope {
		/// <summary>
		/// Payload holds the StatsState JSON and Sha256 holds the lowercase hex digest of its UTF-8
		/// bytes, which TryLoad recomputes.
		/// </summary>
		public int Schema = 1;
		public string Payload, Sha256;
	}
}
