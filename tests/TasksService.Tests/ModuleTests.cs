/*
 * Compiles throwaway assemblies, stores them deflate-compressed as rows of the module_net table
 * through the fixture's Execute, then loads them with Assembly.Load by name and checks what lands
 * in bin and in the day's log. The names come from new GUIDs, so nothing of that name is loaded or
 * on disk already, and each load has to go through the resolver set up by the shared NORTEDOR
 * collection fixture.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using Xunit;

namespace TasksService.Tests
{
    /// <summary>
    /// Loads by name modules that stand only in module_net or in bin/, through the resolver of the
    /// fixture's Run. Each test makes its own modules under new names.
    /// </summary>
    [Collection("NORTEDOR")]
    public class ModuleTests
    {
        private static readonly string Bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name is usable both as an
        /// assembly name and as a file name.
        /// </summary>
        private static string NewName() => "Modul" + Guid.NewGuid().ToString("N");

        /// <summary>Compiles an empty module, not loaded here, and returns its bytes.</summary>
        private static byte[] Module(string name, string version, string culture = "")
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A non-empty culture makes a satellite assembly; the empty default gives a neutral
            // one.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = file },
                $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")] [assembly: System.Reflection.AssemblyFileVersion(\"{version}\")] [assembly: System.Reflection.AssemblyCulture(\"{culture}\")] public class M {{ }}");
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Output.Cast<string>()));
            return File.ReadAllBytes(file);
        }

        private static void Insert(string name, string version, byte[] module, string culture = "")
        {
            using (var packed = new MemoryStream())
            {
                // The DeflateStream is disposed before packed.ToArray() so that its final block
                // has been written; reading packed earlier would give cut-off data.
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress))
                    deflate.Write(module, 0, module.Length);

                // The row is stored unsigned, with an empty PublicKeyToken, and its Version and
                // FileVersion both take the one version value.
                SqlServerFixture.Execute(@"INSERT INTO [nortedor].[dbo].[module_net] ([Name], [Culture], [PublicKeyToken], [Version], [FileVersion], [ext], [bin])
                                           VALUES (@Name, @Culture, '', @Version, @Version, 'dll', @bin)",
                    ("@Name", name), ("@Culture", culture), ("@Version", version), ("@bin", packed.ToArray()));
            }
        }

        [Fact]
        public void ModuleOnlyInTheTable_IsDownloadedToBinAndLoaded()
        {
            string name = NewName();
            byte[] module = Module(name, "1.0.0.0");
            byte[] satellite = Module(name + ".resources", "1.0.0.0", "ro");
            Insert(name, "1.0.0.0", module);
            Insert(name + ".resources", "1.0.0.0", satellite, "ro");
            int before = LogTests.LogLines().Length;

            Assert.Equal(name, Assembly.Load(name).GetName().Name);
            // A display name with Culture=ro asks for the satellite, which is stored as its own
            // row with Culture ro.
            Assert.Equal("ro", Assembly.Load($"{name}.resources, Culture=ro").GetName().CultureName);

            string file = Path.Combine(Bin, name + ".dll");
            // Byte equality shows that the file in bin is exactly the decompressed row.
            Assert.Equal(module, File.ReadAllBytes(file));
            Assert.Equal(satellite, File.ReadAllBytes(Path.Combine(Bin, "ro", name + ".resources.dll")));
            string[] log = LogTests.LogLines().Skip(before).ToArray();
            // One DLD line for the download and one LDD line for the load, each with the full
            // path, are expected among the lines written since the count at 143.
            Assert.Contains($"[DLD] {file}", log);
            Assert.Contains($"[LDD] {file}", log);
        }

        [Fact]
        public void ModuleInBin_IsDownloadedAgainOnlyWhenItDiffersFromItsRow()
        {
            string changed = NewName(), same = NewName();
            Directory.CreateDirectory(Bin);
            File.WriteAllBytes(Path.Combine(Bin, changed + ".dll"), Module(changed, "1.0.0.0"));
            Insert(changed, "2.0.0.0", Module(changed, "2.0.0.0"));
            byte[] onDisk = Module(same, "1.0.0.0");
            File.WriteAllBytes(Path.Combine(Bin, same + ".dll"), onDisk);
            Insert(same, "1.0.0.0", Module(same, "1.0.0.0"));

            Assert.Equal(new Version(2, 0, 0, 0), Assembly.Load(changed).GetName().Version);
            Assert.Equal(new Version(1, 0, 0, 0), Assembly.Load(same).GetName().Version);
            // The file still holds the bytes written at 164, so the row with the same version did
            // not replace it.
            Assert.Equal(onDisk, File.ReadAllBytes(Path.Combine(Bin, same + ".dll")));
        }

        [Fact]
        public void ModuleWithNoRow_FailsToLoadAndWritesNothing()
        {
            string name = NewName();

            Assert.Throws<FileNotFoundException>(() => Assembly.Load(name));
            // A failed load must not leave even an empty file behind.
            Assert.False(File.Exists(Path.Combine(Bin, name + ".dll")));
        }
    }
}
