/*
 * Serializable data holder that pairs a session string and revision with a UI view, an NPC day
 * token, killed-NPC keys and a panic event.
 */
using System;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;
using UnityEngine.SceneManagement;
using ChaosNight.Core;

namespace ChaosNight
{
    [System.Serializable]
    public class ViewEnvelope
    {
        public string Session;
        public long   Revision;
        public UiState View;
        public string NpcDayToken;
        public string[] NpcKilledKeys;
        public NpcPanicEvent NpcPanic;
    }
}
