using Xunit;

namespace Uploader.Tests
{
    public class ProgramTests
    {
        //-----------------------------
        // Exits before any upload: wrong argument count, an upload URL without an app id, and a
        // build host that cannot be reached (nothing listens on the discard port).
        [Theory]
        [InlineData(1, "http://127.0.0.1:9/artifacts", "https://graph-video.facebook.com/1234/assets", "token")]
        [InlineData(-3, "http://127.0.0.1:9/artifacts", "https://example.com/1234/assets", "token", "type")]
        [InlineData(-99, "http://127.0.0.1:9/artifacts", "https://graph-video.facebook.com/1234/assets", "token", "type")]
        public void MainExitsEarlyWithItsCode(int expected, params string[] args)
        {
            Assert.Equal(expected, Program.Main(args));
        }
    }
}
