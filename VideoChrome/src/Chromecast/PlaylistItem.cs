/*
 * Pairs a network path with a file path for one playlist entry.
 */
using System;

namespace VideoChrome.Chromecast
{
    class PlaylistItem
    {
        public PlaylistItem(string networkPath, string filePath)
        {
            // '#' becomes %23 so a URL doesn't treat it as a fragment.
            NetworkPath = networkPath.Replace("#", "%23");
            FilePath = filePath;
        }

        public string NetworkPath { get; set; }
        public string FilePath { get; set; }
    }
}
