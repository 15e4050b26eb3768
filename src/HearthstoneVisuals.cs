/*
 * Supplies the hearthstone's inventory icon. The art is a placeholder PNG embedded in this
 * assembly; it is read once and kept as a Sprite for every later call.
 */
using System.IO;
using UnityEngine;

namespace Hearthstone
{
    internal static class HearthstoneVisuals
    {
        private static Sprite _icon;
        private static bool _loaded;

        /// <summary>
        /// Loads the embedded icon on the first call; null when it is missing or not an image.
        /// </summary>
        internal static Sprite GetIcon()
        {
            if (_loaded)
                return _icon;
            _loaded = true;

            using (Stream stream = typeof(HearthstoneVisuals).Assembly
                .GetManifestResourceStream("Hearthstone.hearthstone.png"))
            {
                if (stream == null)
                    return null;
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                var texture = new Texture2D(2, 2);
                if (!texture.LoadImage(bytes.ToArray()))
                    return null;
                _icon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f)
                );
            }
            return _icon;
        }

        /// <summary>
        /// Gives the shared data the icon; without one, the cloned item's icons stay.
        /// </summary>
        internal static void ApplyIcon(ItemDrop.ItemData.SharedData shared)
        {
            Sprite icon = GetIcon();
            if (shared != null && icon != null)
                shared.m_icons = new[] { icon };
        }
    }
}
