/*
 * Checks that the Blackjack keypad's limit label follows the quota. Every table's maxBet is
 * raised, the quota is set through its private setter, and the label is read again.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class Job17Tests
{
    [Fact]
    public void HostResendsBetLimitLabelsWhenTheQuotaChanges()
    {
        using (var host = new TestHost())
        {
            host.WaitReady();
            GameManager.Instance.ServerSetScene(GameState.Casino);
            for (int i = 0; i < 600 && !host.Log.Contains("Chaos day started"); i++) host.Frames(1);
            Keypad[] keypads = Object.FindObjectsByType<Keypad>(FindObjectsSortMode.None);
            // The label is a private field reached through Harmony's Traverse.
            TMPro.TextMeshPro label = Traverse.Create(keypads[0]).Field("minMaxBetText").GetValue<TMPro.TextMeshPro>();
            Assert.Equal("MIN $1\nMAX $1M", label.text);
            // The tables' limits follow the quota in the game; the stand-in's are plain fields.
            foreach (Keypad keypad in keypads) keypad.casinoGame.maxBet = new BigNumber(2, 6);
            // No frames run between this call and the assertion, so the label must be rewritten
            // during the quota change itself.
            AccessTools.PropertySetter(typeof(GameManager), "currentQuota").Invoke(GameManager.Instance, new object[] { new BigNumber(7, 3) });
            Assert.Equal("MIN $1\nMAX $2M", label.text);
        }
    }
}
