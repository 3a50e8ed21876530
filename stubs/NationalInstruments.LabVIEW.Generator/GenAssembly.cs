// Stand-in for GenAssembly of National Instruments' interop generator library (ships with LabVIEW only).
// The real generator builds an assembly whose methods run the VIs in the LabVIEW Run-Time Engine;
// this one writes that assembly's C# surface to <outPath>/<assemblyName>.cs instead.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.LabVIEW.Generator
{
    public class GenAssembly
    {
        private readonly string outPath;
        private readonly string assemblyName;
        private readonly string spaceName;
        private readonly string className;
        private readonly string signFilePath;
        private readonly bool backwardCompatibility;

        public GenAssembly(string outPath, string assemblyName, string spaceName, string className,
            string signFilePath, bool backwardCompatibility)
        {
            this.outPath = outPath;
            this.assemblyName = assemblyName;
            this.spaceName = spaceName;
            this.className = className;
            this.signFilePath = signFilePath;
            this.backwardCompatibility = backwardCompatibility;
        }

        public VIParser.VIParser Parser { get; } = new VIParser.VIParser();

        public void GenerateInteropAssembly(string lvVersion, bool isJitTrackingEnabled, bool isJitOptimizerDisabled,
            bool useVIException, bool genLVClass, string version, bool isPlatform32Bit)
        {
            List<string> lines = new List<string>
            {
                $"// {assemblyName}: LabVIEW {lvVersion}, {(isPlatform32Bit ? "x86" : "AnyCPU")}, useVIException {useVIException}, backwardCompatibility {backwardCompatibility}",
                $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")]",
                $"[assembly: System.Diagnostics.Debuggable({Lower(isJitTrackingEnabled)}, {Lower(isJitOptimizerDisabled)})]"
            };
            if (!string.IsNullOrEmpty(signFilePath))
                lines.Add($"[assembly: System.Reflection.AssemblyKeyFile(\"{signFilePath}\")]");
            lines.Add($"namespace {spaceName}");
            lines.Add("{");
            lines.Add($"    public class {className}");
            lines.Add("    {");
            foreach (VIParser.VIInformation vi in Parser.VIs)
                AddMethod(lines, vi, "public static");
            lines.Add("    }");
            if (genLVClass)
            {
                foreach (VIParser.LVClassInformation lvClass in Parser.LVClasses)
                {
                    if (!string.IsNullOrEmpty(lvClass.parentClassPath))
                        lines.Add($"    // parent: {lvClass.parentClassPath}");
                    lines.Add($"    public class {lvClass.lvClassName}");
                    lines.Add("    {");
                    foreach (VIParser.VIInformation vi in lvClass.vis)
                        AddMethod(lines, vi, vi.isProtected ? "protected" : "public");
                    lines.Add("    }");
                }
            }
            lines.Add("}");
            Directory.CreateDirectory(outPath);
            File.WriteAllLines(Path.Combine(outPath, assemblyName + ".cs"), lines);
        }

        private static void AddMethod(List<string> lines, VIParser.VIInformation vi, string modifiers)
        {
            if (!string.IsNullOrEmpty(vi.documentation))
                lines.Add($"        /// <summary>{vi.documentation}</summary>");
            lines.Add($"        // {vi.libraryName}/{vi.viName} connector pane in: {string.Join(" ", vi.inputIndex)} out: {string.Join(" ", vi.outputIndex)}");
            IEnumerable<string> parameters = vi.parameterName.Select((name, i) => Parameter(vi.direction[i], vi.dataTypes[i], name));
            lines.Add($"        {modifiers} void {vi.methodName}({string.Join(", ", parameters)}) {{ throw new System.NotSupportedException(\"{vi.viName} runs in the LabVIEW Run-Time Engine\"); }}");
        }

        private static string Parameter(VIParser.ExportParameterDirection direction, string type, string name)
        {
            switch (direction)
            {
                case VIParser.ExportParameterDirection.Output: return $"out {type} {name}";
                case VIParser.ExportParameterDirection.InputOutput: return $"ref {type} {name}";
                default: return $"{type} {name}";
            }
        }

        private static string Lower(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
