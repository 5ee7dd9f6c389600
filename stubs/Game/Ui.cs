// Stand-in for the host game's upgrade panel, day summary and hold-to-skip prompt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class UpgradeUI : MonoBehaviour
{
    internal static UpgradeUI _instance;
    [SerializeField] internal Transform entryParent;

    private void Awake() { _instance = this; }
    private void OnDestroy() { if (_instance == this) _instance = null; }

    // One text row per upgrade the local player owns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUpgradeUI()
    {
        ClearUpgradeUI();
        UpgradeManager upgrades = Extensions.NetworkSingleton<UpgradeManager>.Instance;
        PlayerProfile local = NetworkClient.localPlayer == null ? null : NetworkClient.localPlayer.GetComponent<PlayerProfile>();
        if (upgrades == null || local == null || entryParent == null) return;
        foreach (KeyValuePair<UpgradeType, int> upgrade in upgrades.GetUpgradeData(local.steamId).Upgrades)
        {
            var row = new GameObject("Upgrade", typeof(RectTransform));
            row.transform.SetParent(entryParent, false);
            row.AddComponent<TextMeshProUGUI>().text = upgrade.Key + " " + upgrade.Value;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearUpgradeUI()
    {
        if (entryParent == null) return;
        for (int i = entryParent.childCount - 1; i >= 0; i--) Destroy(entryParent.GetChild(i).gameObject);
    }
}

public class DaySummaryUI : MonoBehaviour
{
    [SerializeField] internal SkipUI skipUI;

    public void Show() { gameObject.SetActive(true); if (skipUI != null) skipUI.ServerSetSkippable(true); }
    public void Hide() { if (skipUI != null) skipUI.ServerSetSkippable(false); gameObject.SetActive(false); }
}

// Every player holds to skip; the host counts each connection once and fires onAllSkipped.
public class SkipUI : NetworkBehaviour
{
    public float holdDuration = 1f;
    public UnityEvent onAllSkipped = new UnityEvent();
    private bool _isSkippable, _isSkippableLocal, _hasSkipped;
    private float _holdTime;
    private HashSet<NetworkConnectionToClient> _skippedPlayers = new HashSet<NetworkConnectionToClient>();

    public void ServerSetSkippable(bool skippable)
    {
        _isSkippable = skippable;
        _skippedPlayers.Clear();
        RpcSetSkippable(skippable);
    }

    // Every client shows or hides its summary with the skip prompt.
    [ClientRpc]
    public void RpcSetSkippable(bool skippable) { GameRemote.Rpc(this, InvokeUserCode_RpcSetSkippable__Boolean, writer => writer.WriteBool(skippable)); }

    protected void UserCode_RpcSetSkippable__Boolean(bool skippable)
    {
        _isSkippableLocal = skippable;
        _hasSkipped = false; _holdTime = 0f;
        if (transform.parent != null) transform.parent.gameObject.SetActive(skippable);
    }

    protected static void InvokeUserCode_RpcSetSkippable__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((SkipUI)obj).UserCode_RpcSetSkippable__Boolean(reader.ReadBool()); }

    // The local player holds Space to skip.
    private void Update() { if (Keyboard.current != null && Keyboard.current[Key.Space].isPressed) Hold(Time.deltaTime); }

    // Called each frame the local player holds the skip key.
    public void Hold(float deltaTime)
    {
        if (!_isSkippableLocal || _hasSkipped) return;
        _holdTime += deltaTime;
        if (_holdTime >= holdDuration) OnHoldCompleted();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoldCompleted()
    {
        _hasSkipped = true;
        if (NetworkServer.active) ServerRegisterSkipFromConnection(NetworkServer.localConnection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRegisterSkipFromConnection(NetworkConnectionToClient conn)
    {
        if (!_isSkippable || conn == null || !_skippedPlayers.Add(conn)) return;
        if (_skippedPlayers.Count >= NetworkServer.connections.Count) { _isSkippable = false; onAllSkipped.Invoke(); }
    }
}
