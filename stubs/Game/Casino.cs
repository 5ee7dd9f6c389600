// Stand-in for the host game's casino tables: the games, their keypads and the result ledger.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;

public enum CasinoGameType { Blackjack, Roulette, Poker, Plinko, Slots, Dice, Coinflip, Crash, Wheel, Keno, HighLow, Mines, Baccarat, Craps, HorseRace, Scratch, Bingo }

public abstract class GameBase : NetworkBehaviour
{
    public CasinoGameType GameType;
    public int casinoLevel;
    public Keypad Keypad;
    public BigNumber minBet = new BigNumber(1, 0), maxBet = new BigNumber(1, 6);
    public bool isPlaying;
    public bool isGoldenChipApplied;
    public PlayerProfile currentPlayer;
    public BigNumber currentBet { get; [MethodImpl(MethodImplOptions.NoInlining)] internal set; }

    public BigNumber MinBet { [MethodImpl(MethodImplOptions.NoInlining)] get { return minBet; } }
    public BigNumber MaxBet { [MethodImpl(MethodImplOptions.NoInlining)] get { return maxBet; } }

    protected virtual BigNumber Stake() { return currentBet; }

    // Charges the stake (free under a golden chip) and starts the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryStartGame(PlayerProfile player)
    {
        if (isPlaying || player == null) return false;
        if (!isGoldenChipApplied && !Charge(Stake(), player)) return false;
        currentPlayer = player; isPlaying = true;
        return true;
    }

    protected bool Charge(BigNumber amount, PlayerProfile player)
    {
        MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
        return money != null && money.TryChangeBalance(-amount, player, ChangeType.GAMBLE);
    }

    // Pays the round's winnings to its player, records the result and ends the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Payout(BigNumber payout)
    {
        MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
        if (money != null && payout > BigNumber.Zero) money.TryChangeBalance(payout, currentPlayer, ChangeType.GAMBLE);
        GameResultsManager results = Extensions.NetworkSingleton<GameResultsManager>.Instance;
        if (results != null) results.RegisterResult(Stake(), payout, currentPlayer, GameType);
        ResetGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ResetGame() { isPlaying = false; isGoldenChipApplied = false; currentPlayer = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDisable() { if (isPlaying) ResetGame(); }
}

public class Blackjack : GameBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDouble()
    {
        if (!isPlaying || !Charge(currentBet, currentPlayer)) return;
        currentBet = currentBet + currentBet;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSplit()
    {
        if (isPlaying && Charge(currentBet, currentPlayer)) splitHands++;
    }

    public int splitHands;
    public override void ResetGame() { base.ResetGame(); splitHands = 0; }
}

public class Poker : GameBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryStartGame(PlayerProfile player) { return base.TryStartGame(player); }
}

public class Roulette : GameBase
{
    private Dictionary<string, BigNumber> _bets = new Dictionary<string, BigNumber>();

    public void PlaceBet(string spot, BigNumber amount)
    {
        BigNumber placed;
        _bets[spot] = _bets.TryGetValue(spot, out placed) ? placed + amount : amount;
    }

    public BigNumber GetTotalBet()
    {
        BigNumber total = BigNumber.Zero;
        foreach (BigNumber bet in _bets.Values) total = total + bet;
        return total;
    }

    protected override BigNumber Stake() { return GetTotalBet(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryStartGame(PlayerProfile player) { return _bets.Count > 0 && base.TryStartGame(player); }

    public override void ResetGame() { base.ResetGame(); _bets.Clear(); }
}

public class Plinko : GameBase { }

public class Keypad : NetworkBehaviour
{
    public GameBase casinoGame;
    [SerializeField] internal TextMeshPro minMaxBetText;
    private string _errorMessage;
    public int renderRequests;

    public string Network_errorMessage { get { return _errorMessage; } set { _errorMessage = value; } }

    public void SetCasinoGame(GameBase game) { casinoGame = game; if (game != null) game.Keypad = this; OnCasinoGameSet(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCasinoGameSet() { if (isServer && casinoGame != null) ServerUpdateMinMaxBetText(casinoGame.MinBet, casinoGame.MaxBet); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    // Typed bet: accepted inside [MinBet, MaxBet], otherwise the invalid-bet feedback.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyInput(string input)
    {
        BigNumber amount;
        if (casinoGame == null) return;
        try { amount = BigNumber.Parse(input); }
        catch (System.FormatException) { ServerInvalidBetAmountFb(); return; }
        if (amount < casinoGame.MinBet || amount > casinoGame.MaxBet) { ServerInvalidBetAmountFb(); return; }
        casinoGame.currentBet = amount;
        Network_errorMessage = null;
    }

    // A share of the balance, capped by the table's MaxBet when capToMax.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BigNumber GetPercentageBet(decimal percentage, bool capToMax)
    {
        MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
        BigNumber bet = money == null ? BigNumber.Zero : money.balance * (double)percentage;
        if (capToMax && casinoGame != null && bet > casinoGame.MaxBet) bet = casinoGame.MaxBet;
        return bet;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBetAll() { if (casinoGame != null) casinoGame.currentBet = GetPercentageBet(1M, true); }

    /// <summary>A player's ALL button: the server's keypad takes the bet.</summary>
    [Command(requiresAuthority = false)]
    public void CmdSetBetAll() { GameRemote.Command(this, InvokeUserCode_CmdSetBetAll, writer => { }); }

    protected static void InvokeUserCode_CmdSetBetAll(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((Keypad)obj).SetBetAll(); }

    /// <summary>A player's start button: the server's table starts the round for the sender's player.</summary>
    [Command(requiresAuthority = false)]
    public void CmdStartGame() { GameRemote.Command(this, InvokeUserCode_CmdStartGame, writer => { }); }

    protected static void InvokeUserCode_CmdStartGame(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        Keypad keypad = (Keypad)obj;
        if (keypad.casinoGame != null && senderConnection.identity != null) keypad.casinoGame.TryStartGame(senderConnection.identity.GetComponent<PlayerProfile>());
    }

    public void ServerInvalidBetAmountFb() { Network_errorMessage = "INVALID BET"; RequestRender(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerUpdateMinMaxBetText(BigNumber min, BigNumber max) { RpcSyncMinMaxBetLabels(min.Mantissa, min.Exponent, max.Mantissa, max.Exponent); }

    [ClientRpc]
    public void RpcSyncMinMaxBetLabels(double minMantissa, long minExponent, double maxMantissa, long maxExponent)
    {
        GameRemote.Rpc(this, InvokeUserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64, writer => { writer.WriteDouble(minMantissa); writer.WriteLong(minExponent); writer.WriteDouble(maxMantissa); writer.WriteLong(maxExponent); });
    }

    protected static void InvokeUserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((Keypad)obj).UserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64(reader.ReadDouble(), reader.ReadLong(), reader.ReadDouble(), reader.ReadLong()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64(double minMantissa, long minExponent, double maxMantissa, long maxExponent)
    {
        UpdateMinMaxBetText(new BigNumber(minMantissa, minExponent), new BigNumber(maxMantissa, maxExponent));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMinMaxBetText(BigNumber min, BigNumber max)
    {
        if (minMaxBetText == null) return;
        minMaxBetText.text = "MIN " + MoneyFormatter.FormatWithDollar(min, false) + "\nMAX " + MoneyFormatter.FormatWithDollar(max, false);
        RequestRender();
    }

    private void RequestRender() { renderRequests++; }
}

public class GameResultsManager : Extensions.NetworkSingleton<GameResultsManager>
{
    public struct Result { public BigNumber bet, payout; public PlayerProfile player; public CasinoGameType gameType; }
    public readonly List<Result> results = new List<Result>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterResult(BigNumber bet, BigNumber payout, PlayerProfile playerProfile, CasinoGameType gameType)
    {
        results.Add(new Result { bet = bet, payout = payout, player = playerProfile, gameType = gameType });
        PayoutTracker tracker = Extensions.NetworkSingleton<PayoutTracker>.Instance;
        if (tracker != null) tracker.Track(bet, payout);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearResults() { results.Clear(); }
}

public class PayoutTracker : Extensions.NetworkSingleton<PayoutTracker>
{
    private BigNumber _wins = BigNumber.Zero, _losses = BigNumber.Zero;

    public void Track(BigNumber bet, BigNumber payout)
    {
        if (payout > bet) _wins = _wins + (payout - bet); else _losses = _losses + (bet - payout);
    }

    public BigNumber GetLifetimeTotalWins() { return _wins; }
    public BigNumber GetLifetimeTotalLosses() { return _losses; }
}
