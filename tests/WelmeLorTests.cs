/*
 * Checks the game's file helpers, key lookup and math helpers against files in a private temporary
 * folder. xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
 * removes it. Save methods report success as a bool, and loaders return null instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using welmeLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serializable is needed for the binary and SOAP formatters, and the public fields let the XML
    /// serializer read and write Name and Value.
    /// </summary>
    [Serializable]
    public class Sample
    {
        public string Name;
        public int Value;
    }

    public class WelmeLorTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps runs and instances from sharing or clobbering a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "welmeLorTests" + Guid.NewGuid());

        public void Dispose()
        {
            // Some tests never create the folder, so existence is checked before the recursive
            // delete.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void SerializationRoundTripsInEachFormat()
        {
            Sample sample = new Sample { Name = "ship", Value = 42 };
            // Each file sits in a subfolder that does not exist yet, so passing true must create
            // the folder for the saves to succeed.
            string xml = Path.Combine(dir, "x", "s.xml"), bin = Path.Combine(dir, "b", "s.bin"), soap = Path.Combine(dir, "s", "s.soap");

            Assert.True(Serialization.SaveXml(sample, xml, true));
            Assert.True(Serialization.SaveBinary(sample, bin, true));
            Assert.True(Serialization.SaveSoap(sample, soap, true));

            foreach (object loaded in new[] {
                Serialization.LoadXml<Sample>(xml),
                Serialization.LoadBinary(bin, "Tests", typeof(Sample).Assembly.FullName),
                Serialization.LoadSoap(soap) })
            {
                Sample s = Assert.IsType<Sample>(loaded);
                Assert.Equal("ship", s.Name);
                Assert.Equal(42, s.Value);
            }
        }

        [Fact]
        public void MissingOrDamagedFilesLoadAsNull()
        {
            Directory.CreateDirectory(dir);
            string damaged = Path.Combine(dir, "damaged");
            // Text that is neither valid XML nor formatter output must make every loader return
            // null.
            File.WriteAllText(damaged, "<not a graph");
            foreach (string file in new[] { Path.Combine(dir, "missing"), damaged })
            {
                Assert.Null(Serialization.LoadXml<Sample>(file));
                Assert.Null(Serialization.LoadBinary(file, "Tests", "Tests"));
                Assert.Null(Serialization.LoadSoap(file));
            }
        }

        [Fact]
        public void SavesIntoAMissingFolderReportFailure()
        {
            Sample sample = new Sample { Name = "ship", Value = 42 };
            // The "none" folder is absent and false forbids creating it, so each save must return
            // false rather than throw.
            Assert.False(Serialization.SaveXml(sample, Path.Combine(dir, "none", "s.xml"), false));
            Assert.False(Serialization.SaveBinary(sample, Path.Combine(dir, "none", "s.bin"), false));
            Assert.False(Serialization.SaveSoap(sample, Path.Combine(dir, "none", "s.soap"), false));
        }

        [Fact]
        public void BinaryLoadResolvesOnlyTheDestinationAssemblysTypes()
        {
            string bin = Path.Combine(dir, "s.bin");
            Serialization.SaveBinary(new Sample { Name = "ship", Value = 42 }, bin, true);
            Assert.Null(Serialization.LoadBinary(bin, "NoSuchAssembly", typeof(Serialization).Assembly.FullName));
        }

        [Fact]
        public void TextFileSkipsEmptyLines()
        {
            string file = Path.Combine(dir, "t", "lines.txt");
            // Empty strings are written but skipped on reading, and a missing file reads as null,
            // not as an empty array.
            TextFile.WriteFile(new[] { "one", "", "two", "" }, file);
            Assert.Equal(new[] { "one", "two" }, TextFile.ReadFile(file));
            Assert.Null(TextFile.ReadFile(Path.Combine(dir, "none.txt")));
        }

        [Fact]
        public void CaseSensitiveFilePathMatchesOnlyTheExactCase()
        {
            string file = Path.Combine(dir, "Case.txt");
            TextFile.WriteFile(new[] { "x" }, file);
            Assert.True(FileUtils.CheckCaseSensitiveFilePath(file));
            // Only the exact case matches, even on file systems that ignore case.
            Assert.False(FileUtils.CheckCaseSensitiveFilePath(Path.Combine(dir, "case.txt")));
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            // A relative name that merely ends the real "Case.txt" must not match; the finally
            // restores the working directory for other tests.
            try { Assert.False(FileUtils.CheckCaseSensitiveFilePath("ase.txt")); }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void FindKeyRules()
        {
            Assert.Equal(Keys.Escape, Input.FindKey("Escape").Id);
            // Name lookup is case-sensitive; a miss yields Keys.None with a null Name.
            Assert.Equal(Keys.None, Input.FindKey("escape").Id);
            Assert.Null(Input.FindKey("NoSuchKey").Name);
            Assert.Equal(Keys.Enter, Input.FindKey("Return").Id);
            Assert.Equal("Enter", Input.FindKey(Keys.Enter).Name);
            Assert.Equal("OemMinus", Input.FindKey(Keys.OemMinus).Name);
            Assert.Equal('!', Input.FindKey("1").AsciiHi);
            Assert.Equal('\\', Input.FindKey(Keys.OemPipe).AsciiLo);
        }

        [Fact]
        public void QMathRules()
        {
            // The top bit of 0xC0000000 wraps into bit 0, giving 0x80000001.
            Assert.Equal(0x80000001u, QMath.RotateLeft(0xC0000000u, 1));
            Assert.Equal(0.75f, QMath.Frac(-0.25f));
            Assert.Equal(0.5f, QMath.Float("0.5"));
            Assert.Equal(3, QMath.Round(2.6f));
            // The difference is 0.2 - 2π; Frac of it over 2π is 0.2/2π, which scales back to 0.2,
            // under Pi.
            Assert.Equal(0.2f, QMath.AngleDistance(0.1f, MathHelper.TwoPi - 0.1f), 4);
            // (5,0,0) clamps to the box corner (0,0,0), so the squared distance is 25.
            Assert.Equal(25f, QMath.Point2BoxQuadDist(new Vector3(5, 0, 0), new BoundingBox(new Vector3(-1, -1, -1), Vector3.Zero)), 4);
        }
    }
}
