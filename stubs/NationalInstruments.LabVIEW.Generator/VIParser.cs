// Stand-in for VIParser of National Instruments' interop generator library (ships with LabVIEW only):
// keeps the VI and LabVIEW class information it is handed for GenAssembly.
using System.Collections.Generic;

namespace NationalInstruments.LabVIEW.VIParser
{
    internal class VIInformation
    {
        public string libraryName;
        public string viName;
        public string methodName;
        public string[] parameterName;
        public ExportParameterDirection[] direction;
        public int[] inputIndex;
        public int[] outputIndex;
        public string[] dataTypes;
        public string documentation;
        public bool isProtected;
    }

    internal class LVClassInformation
    {
        public string lvClassName;
        public string parentClassPath;
        public List<VIInformation> vis = new List<VIInformation>();
    }

    public class VIParser
    {
        internal List<VIInformation> VIs { get; } = new List<VIInformation>();
        internal List<LVClassInformation> LVClasses { get; } = new List<LVClassInformation>();

        public void SetVIInformation(string libraryName, string viName, string methodName, string[] parameterName,
            ExportParameterDirection[] direction, int[] inputIndex, int[] outputIndex, string[] dataTypes, string documentation)
        {
            VIs.Add(new VIInformation
            {
                libraryName = libraryName, viName = viName, methodName = methodName, parameterName = parameterName,
                direction = direction, inputIndex = inputIndex, outputIndex = outputIndex, dataTypes = dataTypes,
                documentation = documentation
            });
        }

        // Row i of each 2D array holds the parameters of VI i; only its first parameterNumber[i] entries count.
        public void SetLVClassInformation(string lvClassName, string parentClassPath, string[] viName, string[] methodName,
            int[] parameterNumber, string[,] parameterName, ExportParameterDirection[,] direction, int[,] inputIndex,
            int[,] outputIndex, string[,] dataTypes, bool[] isProtected, string[] documentation)
        {
            LVClassInformation lvClass = new LVClassInformation { lvClassName = lvClassName, parentClassPath = parentClassPath };
            for (int i = 0; i < viName.Length; i++)
            {
                lvClass.vis.Add(new VIInformation
                {
                    libraryName = lvClassName, viName = viName[i], methodName = methodName[i],
                    parameterName = Row(parameterName, i, parameterNumber[i]), direction = Row(direction, i, parameterNumber[i]),
                    inputIndex = Row(inputIndex, i, parameterNumber[i]), outputIndex = Row(outputIndex, i, parameterNumber[i]),
                    dataTypes = Row(dataTypes, i, parameterNumber[i]), documentation = documentation[i],
                    isProtected = isProtected[i]
                });
            }
            LVClasses.Add(lvClass);
        }

        private static T[] Row<T>(T[,] array, int row, int count)
        {
            T[] result = new T[count];
            for (int column = 0; column < count; column++)
                result[column] = array[row, column];
            return result;
        }
    }
}
