/*
 * Saves one set of client settings, then reads the registry key back to check each value and the
 * Resolution type. It also checks that the log line names the user.
 */
using Microsoft.Win32;
using Xunit;

namespace TalbeDor.Tests
{
    public class MuClientConfigTests
    {
        [Fact]
        public void SaveWritesEachValueWhereTheClientReadsIt()
        {
            string logged = null;
            MuClientConfig cfg = new MuClientConfig();
            cfg.Log = delegate (string line) { logged = line; };

            cfg.Save(TestUtil.NewFolder(), "main.exe", "1366x768", "ENG", true, false, true, "Jugador");

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config"))
            {
                Assert.Equal("Jugador", key.GetValue("ID"));
                Assert.Equal("ENG", key.GetValue("LangSelection"));
                // "1366x768" is at position 3 of the resolution list and is stored as a DWORD.
                Assert.Equal(3, key.GetValue("Resolution"));
                Assert.Equal(1, key.GetValue("WindowMode"));
                Assert.Equal(1, key.GetValue("MusicOnOff"));
                // Sound was passed as false, so this is the only flag expected to be 0.
                Assert.Equal(0, key.GetValue("SoundOnOff"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Resolution"));
            }
            Assert.Contains("Jugador", logged);
        }
    }
}
