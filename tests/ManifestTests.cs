/*
 * Reads the manifest.json resource embedded alongside Engine and deserializes it into Manifest. It
 * then checks the core id, the file groups and library entries, and that ccache.zip is also
 * embedded.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Esp32Offline.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void EmbeddedManifest_HoldsWhatTheWindowAndEngineLookFor()
        {
            var asm = typeof(Engine).Assembly;
            Manifest man;
            using (var r = new StreamReader(asm.GetManifestResourceStream("manifest.json"), Encoding.UTF8))
                man = new JavaScriptSerializer().Deserialize<Manifest>(r.ReadToEnd());

            Assert.Equal("esp32:esp32", man.core.PackageId);
            Assert.True(FastBuild.IsVerifiedCore(man.core.platform));
            Assert.Contains(man.files, f => f.id == "arduino-ide" && f.group == "ide");
            Assert.Contains(man.files, f => f.id == "libs-esp32s3" && f.group == "board");
            // The sorted distinct groups must be exactly these four, so an added or missing group
            // fails.
            Assert.Equal(new[] { "board", "core", "extra", "ide" }, man.files.Select(f => f.group).Distinct().OrderBy(g => g).ToArray());
            // Every folder in any library group needs a library entry with that folder, packed in
            // the bundle file.
            Assert.All(man.libraryGroups.SelectMany(g => g.folders), folder =>
                Assert.Contains(man.libraries, l => l.folder == folder && l.bundle == man.libraryBundle.file));
            Assert.False(string.IsNullOrEmpty(man.libraryBundle.prefix));
            Assert.NotNull(asm.GetManifestResourceStream("ccache.zip"));
        }
    }
}
