/*
 * Unit tests for AppConfig, which picks a server address from a command-line argument, the
 * XLIVE_URL environment variable or a config.json in a given folder, and which normalizes and
 * compares addresses by host. The first test changes process-wide state, so its finally block
 * restores the variable and deletes the temporary folder.
 */
using System;
using System.IO;
using Xunit;

namespace XLiveShell.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void ReadTakesArgumentThenVariableThenConfigFile()
        {
            // Saved so the finally block can put back the value the test process started with.
            string saved = Environment.GetEnvironmentVariable("XLIVE_URL");
            string dir = Path.Combine(Path.GetTempPath(), "x-live-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "config.json"), "{ \"serverUrl\" : \"file.test/\" }");
                Environment.SetEnvironmentVariable("XLIVE_URL", "env.test");
                Assert.Equal("https://arg.test", AppConfig.Read(new[] { " arg.test " }, dir));
                // A whitespace-only argument counts as absent, so the variable is used instead.
                Assert.Equal("https://env.test", AppConfig.Read(new[] { "  " }, dir));

                Environment.SetEnvironmentVariable("XLIVE_URL", null);
                Assert.Equal("https://file.test", AppConfig.Read(new string[0], dir));

                File.Delete(Path.Combine(dir, "config.json"));
                // With no argument, no variable and no file, the result is an empty string.
                Assert.Equal("", AppConfig.Read(new string[0], dir));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XLIVE_URL", saved);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void NormalizeCompletesTheAddress()
        {
            Assert.Equal("https://x-live.test/room", AppConfig.Normalize("  x-live.test/room/ "));
            Assert.Equal("http://localhost:8765", AppConfig.Normalize("http://localhost:8765/"));
            Assert.Equal("https://x-live.test", AppConfig.Normalize("https://x-live.test"));
            // Once the spaces and the trailing slash are trimmed, nothing is left, so no scheme is
            // added.
            Assert.Equal("", AppConfig.Normalize(" / "));
            Assert.Equal("", AppConfig.Normalize(null));
        }

        [Fact]
        public void SameSiteComparesHostsOnly()
        {
            Assert.True(AppConfig.SameSite("https://x-live.test", "http://X-Live.TEST/room?a=1"));
            Assert.False(AppConfig.SameSite("https://x-live.test", "https://example.test/x-live.test"));
            // Text that is not an address still counts as the same site.
            Assert.True(AppConfig.SameSite("https://x-live.test", "not an address"));
        }

        [Fact]
        public void JsonStringWithoutTheKeyIsEmpty()
        {
            Assert.Equal("", AppConfig.JsonString("{ \"other\": \"x\" }", "serverUrl"));
        }
    }
}
