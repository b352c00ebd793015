/*
 * Tests the csdassets command line end to end, against a small project written to a fresh temp
 * directory for each test. Split breaks the project's screens, lists and grid columns into one
 * file per asset. Merge rebuilds a project from those files, either whole or limited to the
 * screens reachable from one screen. The tests run split first so that merge has files to read,
 * then check the merged output by asset name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace csdassets.Tests
{
    public class ProgramTests : IDisposable
    {
        // Popup opens Main, its own opener, and reaches Detail/One only through Main.
        private const string Csd = @"<COSSProject>
  <Screens>
    <Screen Name='Main'><Property Name='ActivateScreenName'>Detail/One</Property><Property Name='ListName'>L1</Property></Screen>
    <Screen Name='Detail/One'><Property Name='MasterDetailPopupScreenName'>Popup</Property><Property Name='GridColumnName'>G1</Property></Screen>
    <Screen Name='Popup'><Property Name='ActivateScreenName'>Main</Property><Property Name='ListName'>L2</Property></Screen>
    <Screen Name='Other'><Property Name='ListName'>L3</Property></Screen>
  </Screens>
  <Lists><List Name='L1'/><List Name='L2'/><List Name='L3'/></Lists>
  <GridColumns><GridColumn Name='G1'/><GridColumn Name='G2'/></GridColumns>
</COSSProject>";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("csdassets").FullName;
        private string CsdPath => Path.Combine(_dir, "app.csd");
        /// <summary>
        /// Merge results are read from this path, which is the source path with ".$$$.csd"
        /// appended.
        /// </summary>
        private string MergedPath => CsdPath + ".$$$.csd";

        public ProgramTests() => File.WriteAllText(CsdPath, Csd);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Every run passes all four paths, and the three asset folders sit inside the temp
        /// directory; extra options are appended last.
        /// </summary>
        private int Run(string command, params string[] extra) => Program.Main(new[] { command,
            "-csd", CsdPath, "-csf", Path.Combine(_dir, "csf"), "-csl", Path.Combine(_dir, "csl"), "-csg", Path.Combine(_dir, "csg") }
            .Concat(extra).ToArray());

        /// <summary>
        /// Names are sorted so the checks don't depend on the order in the merged file, for example
        /// "Detail/One,Main,Other,Popup".
        /// </summary>
        private string Merged(string type) => string.Join(",", XDocument.Load(MergedPath)
            .Descendants(type).Select(node => node.Attribute("Name").Value).OrderBy(name => name));

        [Fact]
        public void NoCommandPrintsHelpAndExitsWith1() => Assert.Equal(1, Program.Main(new string[0]));

        [Fact]
        public void SplitWritesOneWrappedFilePerAsset()
        {
            Assert.Equal(0, Run("split"));

            // The slash in "Detail/One" becomes an underscore in the file name, while the Name
            // attribute inside the file keeps the slash.
            Assert.Equal(new[] { "Detail_One.csf", "Main.csf", "Other.csf", "Popup.csf" },
                Directory.GetFiles(Path.Combine(_dir, "csf")).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_dir, "csl"), "*.csl").Length);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(_dir, "csg"), "*.csg").Length);
            var screen = XDocument.Load(Path.Combine(_dir, "csf", "Detail_One.csf")).Root;
            Assert.Equal("COSSScreenFile", screen.Name.LocalName);
            Assert.Equal("Detail/One", screen.Element("Screens").Element("Screen").Attribute("Name").Value);
        }

        [Fact]
        public void MergeReplacesEachSectionWithEveryFile()
        {
            Run("split");
            // L3 is still in the csd but not in the result, so merge rebuilds Lists only from the
            // files on disk.
            File.Delete(Path.Combine(_dir, "csl", "L3.csl"));

            Assert.Equal(0, Run("merge"));

            Assert.Equal("Detail/One,Main,Other,Popup", Merged("Screen"));
            Assert.Equal("L1,L2", Merged("List"));
            Assert.Equal("G1,G2", Merged("GridColumn"));
        }

        [Fact]
        public void MergeScreenFollowsOpenedScreensThroughCyclesAndTakesTheirAssets()
        {
            Run("split");

            Assert.Equal(0, Run("merge", "-s", "Popup"));

            // Popup opens Main, Main opens Detail/One, and Detail/One's popup leads back to Popup,
            // which ends the walk. Other is never reached, and these three screens reference only
            // L1, L2 and G1.
            Assert.Equal("Detail/One,Main,Popup", Merged("Screen"));
            Assert.Equal("L1,L2", Merged("List"));
            Assert.Equal("G1", Merged("GridColumn"));
        }

        [Fact]
        public void MergeScreenWithAllTakesEveryListAndGridColumn()
        {
            Run("split");

            // -a keeps only the chosen screen but takes every list and grid column.
            Assert.Equal(0, Run("merge", "-s", "Other", "-a"));

            Assert.Equal("Other", Merged("Screen"));
            Assert.Equal("L1,L2,L3", Merged("List"));
            Assert.Equal("G1,G2", Merged("GridColumn"));
        }

        [Fact]
        public void MissingCsdIsRefused()
        {
            File.Delete(CsdPath);

            Assert.NotEqual(0, Run("merge"));
            // A refused merge leaves no output file behind.
            Assert.False(File.Exists(MergedPath));
        }
    }
}
