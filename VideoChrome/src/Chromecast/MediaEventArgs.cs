/*
 * Carries the device's media status with OnPlayedItemChanged; the status is null when nothing is
 * loaded on the device.
 */
using System;
using GoogleCast.Models.Media;

namespace VideoChrome.Chromecast
{
    public class MediaEventArgs : EventArgs
    {
        public MediaEventArgs(MediaStatus mediaStatus)
        {
            MediaStatus = mediaStatus;
        }

        public MediaStatus MediaStatus { get; }
    }
}
