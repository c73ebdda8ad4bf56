using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

// The tests share ApplicationData and the settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudiobookPlayer.Tests
{
    static class TestFiles
    {
        /// <summary>
        /// A new empty folder, which also becomes ApplicationData (Mono reads XDG_CONFIG_HOME at
        /// each call), so no test touches a saved book.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            return folder;
        }

        /// <summary>
        /// Writes a WAV file of silence: 8-bit mono at 1000 samples a second.
        /// </summary>
        public static string Wav(string folder, string name, int seconds)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int dataLength = 1000 * seconds;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + dataLength);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(1000);
                writer.Write(1000);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write("data".ToCharArray());
                writer.Write(dataLength);
                writer.Write(new byte[dataLength]);
            }
            return path;
        }

        /// <summary>
        /// Tags a file with an album and album artists, and a small picture when asked.
        /// </summary>
        public static void Tag(string path, string album, string[] albumArtists, bool withPicture)
        {
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Album = album;
                file.Tag.AlbumArtists = albumArtists;
                if (withPicture)
                {
                    var image = new MemoryStream();
                    new Bitmap(4, 4).Save(image, ImageFormat.Png);
                    file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(image.ToArray())) };
                }
                file.Save();
            }
        }
    }
}
