// Stand-in for ExportParameterDirection of National Instruments' interop generator library
// (ships with LabVIEW only). The parameters XML gives these as numbers.
namespace NationalInstruments.LabVIEW.VIParser
{
    public enum ExportParameterDirection
    {
        Input = 0,
        Output = 1,
        InputOutput = 2
    }
}
