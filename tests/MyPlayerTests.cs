/*
 * Drives MyPlayer over silent WAV parts, checking seeking, pause and play, the move to the next
 * part at a part's end, and the position text.
 */
using AudiobookPlayer.Code;
using Xunit;

namespace AudiobookPlayer.Tests
{
    public class MyPlayerTests
    {
        private static MyPlayer PlayerWithThreeParts()
        {
            string folder = TestFiles.NewFolder();
            var player = new MyPlayer();
            // The parts last 2, 3 and 4 seconds, so Duration shows which part is current.
            player.FillPlayList(new[] { TestFiles.Wav(folder, "1.wav", 2), TestFiles.Wav(folder, "2.wav", 3), TestFiles.Wav(folder, "3.wav", 4) });
            return player;
        }

        [Fact]
        public void PlaysThePartAtThePositionAndPauses()
        {
            var player = PlayerWithThreeParts();

            // The part index is zero-based: this plays the 3-second part from 1.5 s.
            player.SetPosition(1, 1.5);

            Assert.True(player.IsPlaying);
            Assert.Equal(1.5, player.CurrentPosition);
            Assert.Equal(3, player.Duration, 3);
            player.Pause();
            Assert.False(player.IsPlaying);
            player.Play();
            Assert.True(player.IsPlaying);
        }

        [Fact]
        public void EndOfAPartRaisesEndOfMediaAndPlaysTheNext()
        {
            var player = PlayerWithThreeParts();
            int ended = 0;
            player.EndOfMediaEvent += (sender, e) => ended++;
            player.SetPosition(0, 0);

            // Seeking to the part's end ends it: the event fires once and the 3-second second part
            // plays.
            player.CurrentPosition = player.Duration;

            Assert.Equal(1, ended);
            Assert.True(player.IsPlaying);
            Assert.Equal(3, player.Duration, 3);
        }

        [Fact]
        public void PositionStringShowsHoursOnlyPastAnHour()
        {
            var player = new MyPlayer();

            player.CurrentPosition = 125;
            // Under an hour the text is mm:ss. 3725 s is 1 h 2 min 5 s, shown as 01:02:05.
            Assert.Equal("02:05", player.CurrentPositionString);
            player.CurrentPosition = 3725;
            Assert.Equal("01:02:05", player.CurrentPositionString);
        }
    }
}
