/*
 * Carries an audio file's artist, album and cover-image file name.
 */
using TagLib;

namespace AudiobookPlayer
{
    class MediaInfo
    {
        public string Artist;
        public string Album;
        public string ArtFileName;
    }
}
