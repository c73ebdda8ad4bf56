/*
 * Tests AudiobookList's static entry points: building a book from dropped folders or files, saving
 * and loading it, and finding audio in folders. The checks cover file order, the cover file, the
 * title and the artist. Each test writes its own WAV files under a fresh folder, and that folder
 * also stands in for ApplicationData, so the saved list starts out absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AudiobookPlayer.Code;
using Xunit;

namespace AudiobookPlayer.Tests
{
    public class AudiobookListTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and
        /// ApplicationData.
        /// </summary>
        private readonly string _Folder = TestFiles.NewFolder();

        public AudiobookListTests()
        {
            // No catalogue lookup: the tests of the book list stay off the network.
            Properties.Settings.Default.awsAccessKey = "";
        }

        [Fact]
        public void DroppedFolderWithDiscsBuildsTheSavedBook()
        {
            string book = Path.Combine(_Folder, "Book");
            // The parts are written out of order: Track 2 must sort before Track 10 by number, and
            // Disc 1 before Disc 2.
            TestFiles.Wav(book, "Disc 1/Track 10.wav", 1);
            string first = TestFiles.Wav(book, "Disc 1/Track 2.wav", 1);
            TestFiles.Wav(book, "Disc 2/Track 1.wav", 1);
            // Only the part that sorts first carries tags, and the title and artist below come
            // from it.
            TestFiles.Tag(first, "The Book", new[] { "Ann", "Bob" }, true);
            string cover = Path.Combine(book, "cover.jpg");
            // An empty cover.jpg beside the parts is taken as the cover, and notes.txt must not
            // appear in FileList.
            File.WriteAllText(cover, "");
            File.WriteAllText(Path.Combine(book, "notes.txt"), "");

            var list = AudiobookList.BuildNewList(new[] { book });

            var expected = new[] { first, Path.Combine(book, "Disc 1", "Track 10.wav"), Path.Combine(book, "Disc 2", "Track 1.wav") };
            Assert.Equal(expected, list.FileList);
            Assert.Equal(cover, list.CoverArtFile);
            Assert.Equal("The Book", list.Title);
            // Two album artists are joined by a comma with no space.
            Assert.Equal("Ann,Bob", list.Artist);
            // BuildNewList also saves the list, because Load returns the same files.
            Assert.Equal(expected, AudiobookList.Load().FileList);
        }

        [Fact]
        public void EmbeddedPictureIsWrittenAsTheCover()
        {
            string part = TestFiles.Wav(_Folder, "01.wav", 1);
            TestFiles.Tag(part, "The Book", new[] { "Ann" }, true);

            var list = AudiobookList.BuildNewList(new[] { part });

            // With no image file beside the part, the embedded picture is written out to a file.
            Assert.True(File.Exists(list.CoverArtFile));
        }

        [Fact]
        public void SaveAndLoadKeepPartAndPosition()
        {
            // The fresh ApplicationData holds no list, so Load gives null.
            Assert.Null(AudiobookList.Load());
            var list = AudiobookList.Create(new List<string> { TestFiles.Wav(_Folder, "01.wav", 1) });
            // The list has one file, yet FileIndex 1 is stored and reloaded as given.
            list.FileIndex = 1;
            list.Position = 12.5;

            AudiobookList.Save(list);
            var loaded = AudiobookList.Load();

            Assert.Equal(1, loaded.FileIndex);
            Assert.Equal(12.5, loaded.Position);
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioBookPlayer", "Audiobook.list");
            // A saved file that can't be read makes Load return null rather than throw.
            File.WriteAllText(saved, "not a list");
            Assert.Null(AudiobookList.Load());
        }

        [Fact]
        public void ContainsAudioFilesSearchesSubfolders()
        {
            // Null input gives false.
            Assert.False(AudiobookList.ContainsAudioFiles(null));
            TestFiles.Wav(_Folder, "Book/Disc 1/01.wav", 1);
            // Audio is found two folder levels below the dropped folder.
            Assert.True(AudiobookList.ContainsAudioFiles(new[] { Path.Combine(_Folder, "Book") }));
            Directory.CreateDirectory(Path.Combine(_Folder, "Texts"));
            File.WriteAllText(Path.Combine(_Folder, "Texts", "notes.txt"), "");
            Assert.False(AudiobookList.ContainsAudioFiles(new[] { Path.Combine(_Folder, "Texts") }));
        }
    }
}
