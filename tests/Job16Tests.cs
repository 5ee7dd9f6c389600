using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

public class Job16Tests
{
    static string Label(Keypad keypad) { return Traverse.Create(keypad).Field("minMaxBetText").GetValue<TMPro.TextMeshPro>().text; }

    /// <summary>In the guest: the label of its Blackjack keypad.</summary>
    static string GuestLabel() { return Label(GuestKeypad()); }

    static Keypad GuestKeypad() { return Object.FindObjectsByType<Keypad>(FindObjectsSortMode.None).First(k => k.casinoGame is Blackjack); }

    /// <summary>In the guest: presses ALL and starts the game at its Blackjack keypad.</summary>
    static string GuestAllIn() { Keypad keypad = GuestKeypad(); keypad.CmdSetBetAll(); keypad.CmdStartGame(); return "sent"; }

    [Fact]
    public void BetItAllOffersTheWholeCrewBankOnceThatDay()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            // Only BET IT ALL may be drawn (the host's DisabledModifiers setting).
            host.OnlyModifier("bet_it_all");
            MoneyManager.Instance.ServerSetBalance(new BigNumber(5, 6));
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => host.Log.Contains("Chaos day started")));
            host.Frames(5);
            Keypad keypad = Object.FindObjectsByType<Keypad>(FindObjectsSortMode.None).First(k => k.casinoGame is Blackjack);
            Assert.Equal("MIN $1\nBET IT ALL: $5M", Label(keypad));
            // The guest's keypads take the host's labels and offer the same bank.
            Assert.True(guest.CallUntil("Job16Tests.GuestLabel", "MIN $1\\nBET IT ALL: $5M"));

            // The guest's ALL and start at its own keypad reach the host's table: the whole bank is bet for the guest.
            guest.Call("Job16Tests.GuestAllIn");
            Assert.True(guest.Until(() => keypad.casinoGame.isPlaying));
            Assert.Equal(TestHost.GuestId, keypad.casinoGame.currentPlayer.steamId);
            Assert.Equal(BigNumber.Zero, MoneyManager.Instance.balance);
            keypad.casinoGame.Payout(new BigNumber(1, 7));
            host.Frames(5);
            // Used up: the table's own limit again, even with a bank above it.
            Assert.Equal("MIN $1\nMAX $1M", Label(keypad));
            Assert.True(guest.CallUntil("Job16Tests.GuestLabel", "MIN $1\\nMAX $1M"));
            keypad.SetBetAll();
            Assert.Equal(new BigNumber(1, 6), keypad.casinoGame.currentBet);
        }
    }
}
