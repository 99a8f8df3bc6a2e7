/*
 * Keeps an ordered list of playlist items and finds positions by network path, returning -1 when
 * nothing matches.
 */
using System.Collections.Generic;

namespace VideoChrome.Chromecast
{
    class Playlist
    {
        public Playlist(List<PlaylistItem> playlistItems)
        {
            PlaylistItems = playlistItems;
        }

        public List<PlaylistItem> PlaylistItems { get; set; }

        /// <summary>
        /// Pass the escaped form here, since each item stores '#' as %23.
        /// </summary>
        public int GetIndex(string networkPath)
        {
            return PlaylistItems.FindIndex(x => x.NetworkPath == networkPath);
        }

        public int GetIndex(PlaylistItem playlistItem)
        {
            return PlaylistItems.FindIndex(x => x.NetworkPath == playlistItem.NetworkPath);
        }
    }
}
