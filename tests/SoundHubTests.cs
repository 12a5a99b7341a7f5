using System.IO;
using Xunit;

namespace JalraRio.Tests
{
    public class SoundHubTests
    {
        [Fact]
        public void PackCountsOnlyAudioFilesInNameOrder()
        {
            string d = TestUtil.TempDir();
            foreach (string n in new[] { "b.OGG", "a.flac", "c.mp3", "d.wav", "cover.png", "readme.txt" }) TestUtil.Touch(Path.Combine(d, n));
            // A folder named like an audio file must not be counted.
            Directory.CreateDirectory(Path.Combine(d, "sub.wav"));
            // Four files match: the extension check ignores case, so b.OGG counts, and png and txt
            // do not.
            Assert.Equal(4, SoundHub.PackCount(d));
            Assert.Equal("a.flac", Path.GetFileName(SoundHub.PackSound(d, 0)));
            Assert.Equal("b.OGG", Path.GetFileName(SoundHub.PackSound(d, 1)));
            Assert.Equal("d.wav", Path.GetFileName(SoundHub.PackSound(d, 3)));
            // Index 4 equals the count, so it is past the end and gives null.
            Assert.Null(SoundHub.PackSound(d, 4));
        }

        [Fact]
        public void EmptyOrMissingPackHasNoSounds()
        {
            string d = TestUtil.TempDir();
            Assert.Equal(0, SoundHub.PackCount(d));
            Assert.Null(SoundHub.PackSound(d, 0));
            Assert.Equal(0, SoundHub.PackCount(Path.Combine(d, "没有")));
            // A null folder gives 0 rather than throwing.
            Assert.Equal(0, SoundHub.PackCount(null));
        }
    }
}
