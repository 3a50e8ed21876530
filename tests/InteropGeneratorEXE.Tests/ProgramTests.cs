/*
 * Runs the console program end to end against a parameters XML and checks the C# text that the
 * GenAssembly stub writes. Each test puts a parameters.xml under interoptemp in its own folder,
 * points TMPDIR at that folder so that Main finds the file, runs Main and reads out/MathInterop.cs
 * back. Example() supplies the XML, with its paths redirected into the folder. Dispose restores
 * TMPDIR and deletes everything the test wrote.
 */
using System;
using System.IO;
using System.Xml.Linq;
using OldInteropGenerator;
using Xunit;

namespace InteropGeneratorEXE.Tests
{
    // Program.Main reads <temp folder>/interoptemp/parameters.xml and writes to the console,
    // so these tests share TMPDIR and Console.Out and stay in one class.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Array, Dimsize and Cluster are looked up in this namespace; a bare name would match none
        /// of the file's elements.
        /// </summary>
        private readonly XNamespace ns = "http://www.ni.com/LVData";
        /// <summary>
        /// Read before the constructor changes TMPDIR. It may be null, and setting null in Dispose
        /// removes the variable again.
        /// </summary>
        private readonly string savedTmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        /// <summary>
        /// Computed from the temp path as it was before TMPDIR changes. xUnit builds one instance
        /// per test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "InteropGeneratorEXE.Tests", Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "interoptemp"));
            // On Unix, Path.GetTempPath returns TMPDIR, so Main's read of the temp folder lands in
            // this test's folder.
            Environment.SetEnvironmentVariable("TMPDIR", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", savedTmpDir);
            // Recursive, so the generated out folder goes too.
            Directory.Delete(folder, true);
        }

        // The example's parameters, with its outPath in this test's folder.
        private string Example()
        {
            string example = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "parameters.xml"));
            // Every occurrence is replaced, so the key file path moves as well, for example to
            // {folder}/out/MathInterop.snk, as the first test expects.
            return example.Replace("/tmp/MathInterop", Path.Combine(folder, "out"));
        }

        private string Generate(string parameters)
        {
            File.WriteAllText(Path.Combine(folder, "interoptemp", "parameters.xml"), parameters);
            Program.Main(new string[0]);
            // GenAssembly writes <outPath>/<assemblyName>.cs, and the example's outPath now points
            // at folder/out.
            return File.ReadAllText(Path.Combine(folder, "out", "MathInterop.cs"));
        }

        private static string Lines(params string[] lines)
        {
            // File.WriteAllLines ends the last line with a newline too, so the expected text ends
            // with one as well.
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        [Fact]
        public void Generates_one_method_per_exported_VI()
        {
            string generated = Generate(Example());

            // Direction 0 gives a plain parameter, 1 gives out and 2 gives ref. In the pane
            // indexes, -1 marks a parameter absent from that side; Scale's value is 1 in both
            // lists, so it is ref.
            Assert.StartsWith(Lines(
                "// MathInterop: LabVIEW 25.0, AnyCPU, useVIException True, backwardCompatibility False",
                "[assembly: System.Reflection.AssemblyVersion(\"1.2.0.0\")]",
                "[assembly: System.Diagnostics.Debuggable(true, false)]",
                $"[assembly: System.Reflection.AssemblyKeyFile(\"{folder}/out/MathInterop.snk\")]",
                "namespace Math.Interop",
                "{",
                "    public class MathVIs",
                "    {",
                "        /// <summary>Adds x and y.</summary>",
                "        // Math.lvlib/Add.vi connector pane in: 0 1 -1 out: -1 -1 2",
                "        public static void Add(double x, double y, out double sum) { throw new System.NotSupportedException(\"Add.vi runs in the LabVIEW Run-Time Engine\"); }",
                "        // Math.lvlib/Scale.vi connector pane in: 0 1 out: -1 1",
                "        public static void Scale(float factor, ref double value) { throw new System.NotSupportedException(\"Scale.vi runs in the LabVIEW Run-Time Engine\"); }",
                "    }"), generated);
        }

        [Fact]
        public void Generates_the_LabVIEW_classes()
        {
            string generated = Generate(Example());

            // The first brace closes MathVIs. Class methods drop static, take the class name as
            // their library, and Reset is flagged protected.
            Assert.EndsWith(Lines(
                "    }",
                "    // parent: Lib/CounterBase.lvclass",
                "    public class Counter",
                "    {",
                "        /// <summary>Adds step to count.</summary>",
                "        // Counter/Increment.vi connector pane in: 0 1 out: -1 1",
                "        public void Increment(int step, ref int count) { throw new System.NotSupportedException(\"Increment.vi runs in the LabVIEW Run-Time Engine\"); }",
                "        /// <summary>Sets count to zero.</summary>",
                "        // Counter/Reset.vi connector pane in: -1 out: 0",
                "        protected void Reset(out int count) { throw new System.NotSupportedException(\"Reset.vi runs in the LabVIEW Run-Time Engine\"); }",
                "    }",
                "}"), generated);
        }

        // A file that can't be loaded is reported, and nothing is generated from what was read before the fault.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Reports_parameters_that_cannot_be_loaded_and_generates_nothing(bool unparsableValue)
        {
            // For false, no file is written at all, so Main finds none to load.
            if (unparsableValue)
                File.WriteAllText(Path.Combine(folder, "interoptemp", "parameters.xml"), Example().Replace("<Dimsize>2</Dimsize>", "<Dimsize>two</Dimsize>"));
            // Restored in finally, so a throwing Main still leaves the console as it was for the
            // other tests.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(new string[0]);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Loading the XML, containing the parameters to GenAsseembly call, failed", output.ToString());
            // The out folder only appears once GenAssembly writes, so its absence shows that
            // nothing was generated.
            Assert.False(Directory.Exists(Path.Combine(folder, "out")));
        }

        [Fact]
        public void Empty_arrays_generate_no_method_and_no_class()
        {
            XDocument parameters = XDocument.Parse(Example());
            // Zero-size arrays with no Cluster entries leave no VIs and no classes, so MathVIs
            // closes right after it opens.
            foreach (XElement array in parameters.Root.Elements(ns + "Array"))
            {
                array.Element(ns + "Dimsize").Value = "0";
                array.Elements(ns + "Cluster").Remove();
            }

            string generated = Generate(parameters.ToString());

            Assert.EndsWith(Lines("    public class MathVIs", "    {", "    }", "}"), generated);
        }
    }
}
