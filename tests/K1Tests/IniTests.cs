/*
 * Exercises K1IniHelper reading, writing and deleting against small files made by
 * TestFiles.WriteIni. The cases cover defaults for missing keys, sections and commented lines, a
 * missing file, in-place replacement and appending of keys and sections, deletion down to an empty
 * file, spaces around names and values, and a UTF-16 file. Every Write and Delete call is expected
 * to return 0.
 */
using System.IO;
using System.Text;
using JALROZO.K1TCP;
using Xunit;

namespace K1Tests
{
    // K1IniHelper caches each file for the life of the process, so every test has its own file.
    public class IniTests
    {
        private const string Content = "[SYSTEM]\nStrategy=1\n#Port=comment\n[SERVER]\nServerNum=1\nIP1=127.0.0.1\nPort1=9000\n";

        [Fact]
        public void ReadsValuesAndDefaults()
        {
            string path = TestFiles.WriteIni("ini-read.ini", Content);
            Assert.Equal("1", K1IniHelper.Read("SYSTEM", "Strategy", "0", path));
            Assert.Equal("9000", K1IniHelper.Read("SERVER", "Port1", "0", path));
            // #Port=comment is skipped as a comment, so Port is not found and the default comes
            // back.
            Assert.Equal("none", K1IniHelper.Read("SYSTEM", "Port", "none", path));
            Assert.Equal("none", K1IniHelper.Read("MISSING", "Strategy", "none", path));
            Assert.Throws<FileNotFoundException>(() => K1IniHelper.Read("SYSTEM", "Strategy", "0", path + ".missing"));
        }

        [Fact]
        public void WritesNewAndExistingKeysAndDeletesAKey()
        {
            string path = TestFiles.WriteIni("ini-write.ini", Content);
            Assert.Equal(0, K1IniHelper.Write("SYSTEM", "LastNum", "2", path));
            Assert.Equal(0, K1IniHelper.Write("SERVER", "Port1", "9100", path));
            Assert.Equal(0, K1IniHelper.DeleteKey("SYSTEM", "Strategy", path));
            Assert.Equal(0, K1IniHelper.Write("MISSING", "Key", "v", path));
            // The expected text has LastNum added at the end of its section after the comment
            // line, Port1 changed in place and the Strategy line removed. The missing section is
            // appended after a blank line, with no trailing newline.
            Assert.Equal("[SYSTEM]\n#Port=comment\nLastNum=2\n[SERVER]\nServerNum=1\nIP1=127.0.0.1\nPort1=9100\n\n[MISSING]\nKey=v", File.ReadAllText(path));
        }

        [Fact]
        public void NewKeyInTheLastSectionIsWritten()
        {
            string path = TestFiles.WriteIni("ini-last-key.ini", Content);
            Assert.Equal(0, K1IniHelper.Write("SERVER", "IP2", "127.0.0.2", path));
            Assert.Equal("127.0.0.2", K1IniHelper.Read("SERVER", "IP2", "", path));
            Assert.Contains("IP2=127.0.0.2", File.ReadAllText(path));
        }

        [Fact]
        public void DeleteSectionRemovesAMiddleAndTheLastSection()
        {
            string path = TestFiles.WriteIni("ini-delete.ini", Content);
            Assert.Equal(0, K1IniHelper.DeleteSection("SYSTEM", path));
            Assert.Equal(0, K1IniHelper.DeleteSection("SERVER", path));
            // Removing both sections leaves an empty file, and a read afterwards falls back to its
            // default.
            Assert.Equal("", File.ReadAllText(path));
            Assert.Equal("none", K1IniHelper.Read("SERVER", "IP1", "none", path));
        }

        [Fact]
        public void SpacesInValuesAndSectionNamesAndUtf16FilesAreRead()
        {
            string path = TestFiles.WriteIni("ini-spaces.ini", "[MY SERVER]\nServerName1 = Main Server\n");
            Assert.Equal("Main Server", K1IniHelper.Read("MY SERVER", "ServerName1", "", path));
            Assert.Equal(0, K1IniHelper.Write("MY SERVER", "IP1", "127.0.0.1", path));
            // Read trims the spaces around '=', and the write to this section rewrote the
            // untouched line as ServerName1=Main Server.
            Assert.StartsWith("[MY SERVER]\nServerName1=Main Server\n", File.ReadAllText(path));

            // Encoding.Unicode is UTF-16 little-endian, and the read must still give Strategy 2.
            string utf16 = TestFiles.WriteIni("ini-utf16.ini", "[SYSTEM]\nStrategy=2\n", Encoding.Unicode);
            Assert.Equal("2", K1IniHelper.Read("SYSTEM", "Strategy", "0", utf16));
        }
    }
}
