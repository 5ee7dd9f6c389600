using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChaosNight
{
    /// <summary>
    /// One picture per casino game for the stats panel. Art comes from the source handed in; a game
    /// it has no picture for (or every game, when there is no source) gets a blank placeholder.
    /// Pictures are prepared only while the stats panel shows, and ArtworkChanged tells the panel
    /// when they are ready.
    /// </summary>
    internal sealed class ChaosStatsArt : IDisposable
    {
        private const int PlaceholderSize = 16;
        private readonly Func<int, Texture2D> provider;
        private readonly Dictionary<int, Texture2D> art = new Dictionary<int, Texture2D>();
        private readonly HashSet<int> provided = new HashSet<int>();
        private bool ready;
        private bool disposed;

        public event Action ArtworkChanged;

        /// <summary>A null provider means no art is available and every game is a placeholder.</summary>
        internal ChaosStatsArt(Func<int, Texture2D> provider)
        {
            this.provider = provider;
        }

        /// <summary>The game's picture, or null until Tick has prepared the pictures.</summary>
        internal Texture2D Get(int game)
        {
            Texture2D texture;
            return ready && art.TryGetValue(game, out texture) ? texture : null;
        }

        /// <summary>Where the game's picture comes from, for the panel's caption.</summary>
        internal string Source(int game)
        {
            if (!ready || !art.ContainsKey(game)) return "Art loading";
            return provided.Contains(game) ? "Game art" : "Placeholder art";
        }

        internal void Tick(bool statsVisible)
        {
            if (disposed || ready || !statsVisible) return;
            // One picture per game type, in enum order; the stats view lists the same ids.
            foreach (object value in Enum.GetValues(typeof(CasinoGameType)))
            {
                int game = Convert.ToInt32(value);
                if (art.ContainsKey(game)) continue;
                Texture2D texture = null;
                if (provider != null)
                {
                    try { texture = provider(game); } catch (Exception) { texture = null; }
                }
                if (texture != null) provided.Add(game);
                else texture = Placeholder(game);
                art[game] = texture;
            }
            ready = true;
            if (ArtworkChanged != null) ArtworkChanged();
        }

        private static Texture2D Placeholder(int game)
        {
            // A flat tile, a shade lighter for every other game so neighbouring rows differ.
            float shade = game % 2 == 0 ? .20f : .26f;
            Color color = new Color(shade, shade + .03f, shade + .08f, 1f);
            Texture2D texture = new Texture2D(PlaceholderSize, PlaceholderSize);
            for (int x = 0; x < PlaceholderSize; x++)
                for (int y = 0; y < PlaceholderSize; y++)
                    texture.SetPixel(x, y, color);
            texture.Apply();
            return texture;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ready = false;
            // Only placeholders were made here; provided art belongs to its source.
            foreach (KeyValuePair<int, Texture2D> pair in art)
                if (!provided.Contains(pair.Key) && pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
            art.Clear();
            provided.Clear();
            ArtworkChanged = null;
        }
    }
}
