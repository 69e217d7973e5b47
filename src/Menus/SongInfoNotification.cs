/*
 * Shows the current song's title, author and album, fading them in, holding, fading out and then
 * disabling its own game object; ShowCurrentSongInfo restarts the cycle.
 */
using UnityEngine;
using TMPro;

namespace Menus
{
    public class SongInfoNotification : MonoBehaviour
    {
        public TextMeshProUGUI titleLabel;
        public TextMeshProUGUI authorLabel;
        public TextMeshProUGUI albumLabel;

        public float fadeInTime = 1.5f;
        public float totalDuration = 8.0f;
        public float fadeOutTime = 1.0f;

        private float timer = 0;

        private void Update()
        {
            var dt = Time.deltaTime;
            timer += dt;

            var alpha = 1f;

            // With the defaults 1.5, 8 and 1, alpha is 0.5 at 0.75 s, 1 from 1.5 s to 7 s, 0.5 at
            // 7.5 s, and clamped to 0 past 8 s.
            if (timer < fadeInTime)
            {
                alpha = Mathf.Max(0f, timer / fadeInTime);
            }
            else if (timer > (totalDuration - fadeOutTime))
            {
                alpha = Mathf.Max(0f, (totalDuration - timer) / fadeOutTime);
            }

            titleLabel.alpha = alpha;
            authorLabel.alpha = alpha;
            albumLabel.alpha = alpha;

            if (timer > totalDuration)
            {
                gameObject.SetActive(false);
            }
        }

        public void ShowCurrentSongInfo()
        {
            var mgr = STC2MusicManager.Instance;

            if (mgr != null && mgr.CurrentThemeFromIndex != null)
            {
                // Alphas are zeroed before activating, so the new text never flashes at full
                // opacity.
                titleLabel.alpha = 0f;
                authorLabel.alpha = 0f;
                albumLabel.alpha = 0f;

                var album = mgr.CurrentThemeFromIndex;
                titleLabel.text = album.title;
                authorLabel.text = album.author;
                albumLabel.text = album.album;

                timer = 0f;
                gameObject.SetActive(true);
            }
        }
    }
}
