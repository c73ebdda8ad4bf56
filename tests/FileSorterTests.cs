/*
 * Checks that FileSorter orders paths by the numbers in folder and file names, compared as values:
 * Disc 1/Track 2, then Disc 1/Track 10, then Disc 2.
 */
using System.Collections.Generic;
using AudiobookPlayer.Code;
using Xunit;

namespace AudiobookPlayer.Tests
{
    public class FileSorterTests
    {
        [Fact]
        public void OrdersByTheNumbersInFolderAndFileName()
        {
            var files = new List<string> { "Book/Disc 2/Track 1.mp3", "Book/Disc 1/Track 10.mp3", "Book/Disc 1/Track 2.mp3" };

            var ordered = new FileSorter().OrderFiles(files);

            Assert.Equal(new[] { "Book/Disc 1/Track 2.mp3", "Book/Disc 1/Track 10.mp3", "Book/Disc 2/Track 1.mp3" }, ordered);
        }
    }
}
