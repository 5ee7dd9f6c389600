/*
 * Makes a wardrobe slot usable through the game's IInteractable contract. Hovering turns the
 * outline on and off. An interact from the local player asks the slot's wardrobe to equip the
 * cosmetic at the slot's index, but only while the active ChaosWardrobe reports that wardrobe as
 * ready. Every server and RPC callback is empty, so all behaviour runs on the client.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;
using ChaosNight.Core;

namespace ChaosNight;
public sealed class ChaosWardrobeInteraction : MonoBehaviour, IInteractable
{
    /// <summary>
    /// Supplies both the wardrobe and the index used by OnInteract. While it is null, interacting
    /// does nothing.
    /// </summary>
    internal ChaosWardrobeSlot Owner;
    internal Outline HoverOutline; // enabled on hover
    public event Action<IInteractable> OnInteractableChanged;
    public float HoldDuration { get; set; }
    public bool HoldInteract { get; set; }
    public bool IsInteractable { get { return true; } set { } }
    public bool MeetRequirements { get { return true; } set { } }
    public bool IsBeingHovered { get; set; }
    public bool IsBeingHold { get; set; }
    public float HoldProgress { get; set; }
    public string TooltipMessage { get; set; }
    private string itemName = "Item";
    public string InteractableName
    {
        get { return itemName; }
        // A null name is stored as an empty string. Every assignment raises OnInteractableChanged,
        // even when the value is unchanged.
        set { itemName = value ?? ""; if (OnInteractableChanged != null) OnInteractableChanged(this); }
    }
    public CursorManager.CursorType CursorType { get; set; }
    public void OnHover(PlayerInteract actor)
    {
        IsBeingHovered = true;
        if (HoverOutline != null) HoverOutline.enabled = true;
    }
    public void OnHoverExit(PlayerInteract actor)
    {
        IsBeingHovered = false;
        if (HoverOutline != null) HoverOutline.enabled = false;
    }
    public void OnHold(PlayerInteract actor) { }
    public void OnHoldExit(PlayerInteract actor)
    {
        IsBeingHold = false;
        HoldProgress = 0f;
    }
    public void OnInteract(PlayerInteract actor)
    {
        ChaosWardrobe wardrobe = ChaosWardrobe.Active;
        // Comparing the actor's netIdentity with NetworkClient.localPlayer means only the local
        // player's own interaction equips anything.
        if (wardrobe != null && Owner != null && wardrobe.Ready(Owner.Wardrobe)
            && actor != null && actor.netIdentity == NetworkClient.localPlayer)
            Owner.Wardrobe.TryEquipCosmetic(Owner.Index);
    }
    public void ServerOnHover(PlayerInteract actor) { }
    public void ServerOnHoverExit(PlayerInteract actor) { }
    public void ServerOnHold(PlayerInteract actor) { }
    public void ServerOnHoldExit(PlayerInteract actor) { }
    public void ServerOnInteract(PlayerInteract actor) { }
    public void RpcOnInteract(PlayerInteract actor) { }
}
