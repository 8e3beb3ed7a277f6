/*
 * Checks which packages of a four-entry latest.ini are pending for several local versions, and
 * that each section's fields and type are read.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalbeDor.Tests
{
    public class RemoteUpdateInfoTests
    {
        [Fact]
        public void PendingPackagesAreTheNewerOnesOldestFirst()
        {
            string latest = Path.Combine(TestUtil.NewFolder(), "latest.ini");
            File.WriteAllText(latest,
                "[Packages]\nCount=4\n" +
                "[Package1]\nVersion=1.10\nType=Game\nFile=g110.zip\nSha256=aa\nRequired=0\n" +
                "[Package2]\nVersion=1.9\nType=Launcher\nFile=l19.zip\nSha256=bb\nRequired=1\n" +
                "[Package3]\nVersion=1.2\nFile=g12.zip\n" +
                "[Package4]\nVersion=2\nFile=g2.zip\n");

            List<RemoteUpdateInfo> pending = RemoteUpdateInfo.LoadPendingPackages(latest, "1.2");

            // Package3 equals the local 1.2 and is dropped; the rest come back in numeric order,
            // not file order.
            Assert.Equal(new[] { "1.9", "1.10", "2" }, pending.ConvertAll(p => p.Version).ToArray());
            Assert.True(pending[0].IsLauncherPackage);
            Assert.True(pending[0].Required);
            Assert.True(pending[1].IsGamePackage);
            Assert.Equal("g110.zip", pending[1].File);
            Assert.Equal("aa", pending[1].Sha256);
            // With local "0", all four packages are pending, including 1.2.
            Assert.Equal(4, RemoteUpdateInfo.LoadPendingPackages(latest, "0").Count);
            // "2.0" equals "2" part by part, so no package is newer.
            Assert.Empty(RemoteUpdateInfo.LoadPendingPackages(latest, "2.0"));
        }
    }
}
