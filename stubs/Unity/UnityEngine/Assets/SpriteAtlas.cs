// Stand-in for Unity's UnityEngine.U2D (engine not rebuilt): an atlas hands out blank placeholder sprites
// named as asked; SpriteAtlasManager only carries the atlasRequested event (never raised: no late binding).
using System;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        /// <summary>The placeholder holds no packed sprites; GetSprite makes them on demand.</summary>
        public int spriteCount => 0;

        /// <summary>A new blank sprite each call, as Unity hands out a new copy each call.</summary>
        public Sprite GetSprite(string name) => string.IsNullOrEmpty(name) ? null : Sprite.Placeholder(name);
    }

    public static class SpriteAtlasManager
    {
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;
    }
}
