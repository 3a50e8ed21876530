/*
 * Reads generator settings from a LabVIEW-data XML file at a fixed temp location and turns them
 * into calls on the generator library. ParseXML walks the root's top-level Cluster and Array
 * elements and sends each, by its Name child, to helpers that fill four kinds of parameter
 * structs. The structs are passed down by ref so the results reach Main. The helpers match
 * children by their Name text and read values from namespaced Val and Dimsize elements, sharing
 * one static list buffer for 1-D arrays. Main then builds a GenAssembly, registers every VI and
 * class record on its parser, and only then calls GenerateInteropAssembly.
 */
using NationalInstruments.LabVIEW.Generator;
using NationalInstruments.LabVIEW.VIParser;
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace OldInteropGenerator
{
    // Parameters to construct GenAssembly object.
    internal struct constructorParam
    {
        /// <summary>
        /// Filled by GenAssemblyConstructor; any field whose named element is absent stays null.
        /// </summary>
        public string outPath;
        public string assemblyName;
        public string spaceName;
        public string className;
        public string signFilePath;
        /// <summary>
        /// Any nonzero integer in the XML gives true; an absent element leaves false.
        /// </summary>
        public bool backwardCompatibility;
    };

    // Parameters to invoke GenerateInteropAssembly method.
    internal struct generateInvokeParam
    {
        /// <summary>
        /// Filled by GenerateInteropParam; entries missing from the XML keep their default values,
        /// null or false.
        /// </summary>
        public string lvVersion;
        public bool isJitTrackingEnabled;
        public bool isJitOptimizerDisabled;
        public bool useVIException;
        public bool genLVClass;
        public string version;
        public bool isPlatform32Bit;
    };

    // Parameters to invoke SetVIInformation method.
    internal struct viInformation
    {
        public string libraryName;
        public string viName;
        public string methodName;
        /// <summary>
        /// One entry per Val descendant of the "direction" element, converted with Enum.Parse, so
        /// each Val must be a member name or numeric value of ExportParameterDirection.
        /// </summary>
        public ExportParameterDirection[] directionArray;
        public String[] parameterArray;
        /// <summary>
        /// Filled from every Val descendant of the element, in document order.
        /// </summary>
        public Int32[] inputIndexArray;
        public Int32[] outputIndexArray;
        public String[] dataTypesArray;
        public String documentation;
    };

    // Parameters to invoke SetLVCLassInformation method.
    internal struct lvClassInformation
    {
        /// <summary>
        /// Filled by SetLVCLassInformation; fields with no matching element stay null.
        /// </summary>
        public string lvClassName;
        public string parentClassPath;
        public string[] viName;
        public string[] methodName;
        public int[] parameterNumber;
        /// <summary>
        /// Two-dimensional fields are laid out row-major, with the element's first Dimsize as the
        /// row count and the second as the column count.
        /// </summary>
        public string[,] parameterName;
        public ExportParameterDirection[,] direction;
        public int[,] inputIndex;
        public int[,] outputIndex;
        public string[,] dataTypes;
        /// <summary>
        /// Sized by the element's first Dimsize; each Val of 0 becomes false and any other integer
        /// true.
        /// </summary>
        public Boolean[] IsProtected;
        public String[] documentation;
    };

    /// <summary>
    /// All members are static; parsed values travel through ref parameters and return values,
    /// except for the shared tempList buffer.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The namespace is wrapped in braces so that concatenation such as xmlns + "Val" yields an
        /// expanded XName; every nested lookup depends on it, so child elements outside this
        /// namespace are not found.
        /// </summary>
        static string xmlns = "{http://www.ni.com/LVData}";

        // <summary>
        // Get the string stored inside the "Val" node
        // </summary>
        // <param name="node">"Val" type XElement instance</param>
        private static string GetElementStringValue(XElement node)
        {
            // Throws NullReferenceException when the node has no Val child; ParseXML's catch turns
            // that into a failed load.
            return node.Element(xmlns + "Val").Value;
        }

        // <summary>
        // Get the boolean stored inside the "Val" node
        // </summary>
        // <param name="node">"Val" type XElement instance</param>
        private static bool GetElementBoolValue(XElement node)
        {
            // int.Parse throws on non-integer text such as "true"; any nonzero value, for example
            // "2", returns true.
            if (int.Parse(node.Element(xmlns + "Val").Value) == 0)
                return false;
            else
                return true;
        }

        // <summary>
        // Get the integer array stored inside the "Val" node
        // </summary>
        // <param name="node">"Val" type XElement instance</param>
        static ArrayList tempList = new ArrayList();
        /// <summary>
        /// Collects every Val descendant, not only direct children, into the shared tempList.
        /// Clearing first drops values left by the previous call, and ToArray copies them out, so
        /// the returned array is unaffected when tempList is reused. An element with no Val yields
        /// an empty array.
        /// </summary>
        private static int[] GetElementIntArrayValue(XElement node)
        {
            tempList.Clear();
            foreach (XElement ele in node.Descendants(xmlns + "Val"))
                tempList.Add(int.Parse(ele.Value));
            // ToArray with an element type builds a real int[]; the parameterless ToArray returns
            // object[], which this cast would reject.
            return (int[])tempList.ToArray(typeof(Int32));                
        }


            
        // <summary>
        // Get the string array stored inside the "Val" node
        // </summary>
        // <param name="node">"Val" type XElement instance</param>
        private static string[] GetElementStringArrayValue(XElement node)
        {
            // Uses the same tempList as GetElementIntArrayValue, so neither helper may run while
            // the other is still filling it.
            tempList.Clear();
            foreach (XElement ele in node.Descendants(xmlns + "Val"))
                tempList.Add(ele.Value);
            return (string[])tempList.ToArray(typeof(string));
        }


        // <summary>
        // Get the string 2D array stored inside the "Val" node
        // </summary>
        // <param name="node">"Val" type XElement instance</param>
        private static string[,] GetElementString2DArrayValue(XElement node)
        {
            // count tells the first Dimsize from the rest: the first sets the row count and every
            // later one overwrites the column count, so with three Dimsize elements the third
            // wins.
            int count = 0;
            // Defaults of 1 keep a missing Dimsize from producing an empty dimension; with no
            // Dimsize at all a single Val fits at [0,0].
            Int32 dimSize1 = 1;
            Int32 dimSize2 = 1;
            // First figure out the size of the array
            foreach (XElement ele in node.Elements(xmlns + "Dimsize"))
            {
                if (count++ == 0)
                    dimSize1 = Int32.Parse(ele.Value);
                else
                    dimSize2 = Int32.Parse(ele.Value);
            }   

            string[,] stringArray2D = new string[dimSize1, dimSize2];
            count = 0;
            // Now store the string in the 2D array
            foreach (XElement ele in node.Descendants(xmlns + "Val"))
            {
                // Row-major fill: with Dimsize 2 and 3, the fifth Val (count 4) goes to [4/3, 4%3]
                // = [1,1]. More Vals than rows times columns throw IndexOutOfRangeException, and
                // fewer leave trailing cells null. A zero column count with any Val throws
                // DivideByZeroException.
                stringArray2D[count / dimSize2, count % dimSize2] = ele.Value;
                count++;
            }
            return stringArray2D;
        }


        //Read the parameters to construct the GenAssembly object
        private static void GenAssemblyConstructor(XElement cluster, ref constructorParam constructorParamRef)
        {
            XElement eleName; 
            // Scans direct children only. Children without a Name element are skipped,
            // unrecognised names fall to the default case, and a repeated name overwrites the
            // earlier value.
            foreach (XElement ele in cluster.Elements())
            {               
                eleName = ele.Element(xmlns + "Name");
                if (eleName != null)                   
                {
                    // The string switch compares names case-sensitively, so the XML must spell
                    // each key exactly as in these cases.
                    switch (eleName.Value)
                    {
                        case "outPath":
                            constructorParamRef.outPath = GetElementStringValue(ele);
                            break;
                        case "assemblyName":
                            constructorParamRef.assemblyName = GetElementStringValue(ele);
                            break;
                        case "spaceName":
                            constructorParamRef.spaceName = GetElementStringValue(ele);
                            break;
                        case "className":
                            constructorParamRef.className = GetElementStringValue(ele);
                            break;
                        case "signFilePath":
                            constructorParamRef.signFilePath = GetElementStringValue(ele);
                            break;
                        case "backwardCompatibility":
                            constructorParamRef.backwardCompatibility = GetElementBoolValue(ele);
                            break;
                        default: break;
                    }
                }
            }
        }


        //Generate Interop parameters
        private static void GenerateInteropParam(XElement cluster, ref generateInvokeParam generateInvokeParamRef)
        {
            XElement eleName; 
            // Follows the same pattern as GenAssemblyConstructor: only direct children that carry
            // a Name element are examined, and any other name is ignored.
            foreach (XElement ele in cluster.Elements())
            {
                eleName = ele.Element(xmlns + "Name");
                if (eleName != null)
                {
                    switch (eleName.Value)
                    {
                        case "lvVersion":
                            generateInvokeParamRef.lvVersion = GetElementStringValue(ele);
                            break;
                        case "isJitTrackingEnabled":
                            generateInvokeParamRef.isJitTrackingEnabled = GetElementBoolValue(ele);
                            break;
                        case "isJitOptimizerDisabled":
                            generateInvokeParamRef.isJitOptimizerDisabled = GetElementBoolValue(ele);
                            break;
                        case "useVIException":
                            generateInvokeParamRef.useVIException = GetElementBoolValue(ele);
                            break;
                        // The match is case-sensitive, so the XML name must be exactly genLVCLass
                        // for genLVClass to be set; any other spelling leaves it false.
                        case "genLVCLass":
                            generateInvokeParamRef.genLVClass = GetElementBoolValue(ele);
                            break;
                        case "version":
                            generateInvokeParamRef.version = GetElementStringValue(ele);
                            break;
                        case "isPlatform32Bit":
                            generateInvokeParamRef.isPlatform32Bit = GetElementBoolValue(ele);
                            break;
                        default: break;
                    }
                }
            }
        }

        
        /// <summary>
        /// Builds one VI record from a Cluster and returns it by value, so each array entry is a
        /// separate struct. Fields with no matching element remain null.
        /// </summary>
        private static viInformation SetVIInformation(XElement cluster)
        {
            viInformation vi = new viInformation();
            // Kept local rather than using tempList, because each enum value must be parsed before
            // it is stored.
            ArrayList tempDirectionList = new ArrayList();
            XElement eleName;
            foreach (XElement ele in cluster.Elements())
            {
                eleName = ele.Element(xmlns + "Name");
                if (eleName != null)
                {
                    switch (eleName.Value)
                    {
                        case "libraryName":
                            vi.libraryName = GetElementStringValue(ele);
                            break;
                        case "viName":
                            vi.viName = GetElementStringValue(ele);
                            break;
                        case "methodName":
                            vi.methodName = GetElementStringValue(ele);
                            break;
                        case "direction":
                            // Cleared for each "direction" element, so a repeated key replaces the
                            // earlier list instead of appending to it.
                            tempDirectionList.Clear();
                            // Enum.Parse accepts a member name or its numeric text,
                            // case-sensitively; any other text throws ArgumentException, which
                            // ParseXML catches and reports as a failed load.
                            foreach (XElement direcEle in ele.Descendants(xmlns + "Val"))
                                tempDirectionList.Add((ExportParameterDirection)Enum.Parse(typeof(ExportParameterDirection), direcEle.Value));
                            vi.directionArray = (ExportParameterDirection[])tempDirectionList.ToArray(typeof(ExportParameterDirection));                           
                            break;
                        case "inputIndex":
                            vi.inputIndexArray = GetElementIntArrayValue(ele);
                            break;
                        case "outputIndex":
                            vi.outputIndexArray = GetElementIntArrayValue(ele);
                            break;
                        case "parameterName":
                            vi.parameterArray = GetElementStringArrayValue(ele);
                            break;
                        case "dataTypes":
                            vi.dataTypesArray = GetElementStringArrayValue(ele);
                            break;
                        case "documentation":
                            vi.documentation = GetElementStringValue(ele);
                            break;
                        default: break;
                    }
                }
            }
            return vi;
        }


        /// <summary>
        /// Builds one class record. Most arrays come straight from the helpers, but direction,
        /// inputIndex and outputIndex are read in two passes. The first switch records their
        /// Dimsize values into rowNum and colNum, and the second switch allocates the 2-D array and
        /// fills it row-major.
        /// </summary>
        private static lvClassInformation SetLVCLassInformation(XElement cluster)
        {
            lvClassInformation lv = new lvClassInformation();
            ArrayList tempDirectionList = new ArrayList();
            // rowNum and colNum are shared by all elements in the cluster and are never reset. An
            // element with a single Dimsize therefore keeps the column count left by an earlier
            // one. colNum starts at 1, so a lone one-dimensional array becomes rows by 1.
            int rowNum = 0;
            int colNum = 1;
            XElement eleName; 
            foreach (XElement ele in cluster.Elements())
            {                
                eleName = ele.Element(xmlns + "Name");
                if (eleName != null)
                {
                    switch (eleName.Value)
                    {
                        case "lvClassName":
                            lv.lvClassName = GetElementStringValue(ele);
                            break;
                        case "parentClassPath":
                            lv.parentClassPath = GetElementStringValue(ele);
                            break;
                        case "viName":
                            lv.viName = GetElementStringArrayValue(ele);
                            break;
                        case "methodName":
                            lv.methodName = GetElementStringArrayValue(ele);
                            break;
                        case "parameterNumber":
                            lv.parameterNumber = GetElementIntArrayValue(ele);
                            break;
                        case "parameterName":
                            lv.parameterName = GetElementString2DArrayValue(ele);  
                            break;
                        case "direction":
                            // The first Dimsize is the row count and any later one the column
                            // count; the firstValue flag tells them apart.
                            bool firstValue = true;
                            foreach (XElement dimsize in ele.Elements(xmlns + "Dimsize"))
                            {
                                if (firstValue)
                                {
                                    rowNum = int.Parse(dimsize.Value);
                                    firstValue = !firstValue;
                                }
                                else
                                    colNum = int.Parse(dimsize.Value);
                            }                           
                            break;
                        case "inputIndex":                     
                            // firstValue is shared with the "direction" section because the whole
                            // switch is one scope, so it must be reset to true here.
                            firstValue = true;
                            foreach (XElement dimsize in ele.Elements(xmlns + "Dimsize"))
                            {
                                if (firstValue)
                                {
                                    rowNum = int.Parse(dimsize.Value);
                                    firstValue = !firstValue;
                                }
                                else
                                    colNum = int.Parse(dimsize.Value);
                            }
                            break;
                        case "outputIndex":                     
                            firstValue = true;
                            foreach (XElement dimsize in ele.Elements(xmlns + "Dimsize"))
                            {
                                if (firstValue)
                                {
                                    rowNum = int.Parse(dimsize.Value);
                                    firstValue = !firstValue;
                                }
                                else
                                    colNum = int.Parse(dimsize.Value);
                            }
                            break;
                        case "dataTypes":
                            lv.dataTypes = GetElementString2DArrayValue(ele);                           
                            break;
                        case "IsProtected":                        
                            // Uses only the first Dimsize and overwrites rowNum, which a later
                            // direction, inputIndex or outputIndex element then starts from.
                            rowNum = int.Parse(ele.Element(xmlns + "Dimsize").Value);
                            lv.IsProtected = new bool[rowNum];
                            int count = 0;
                            foreach (XElement isProtectedEle in ele.Descendants(xmlns + "Val"))
                                lv.IsProtected[count++] = (int.Parse(isProtectedEle.Value) == 0) ? false : true;                          
                            break;
                        case "documentation":
                            lv.documentation = GetElementStringArrayValue(ele);
                            break;
                        default: break;
                    }
                    // done with parsing XML, if for "direction","inputIndex","outputIndex"
                    // do further work
                    switch (eleName.Value)
                    {
                        // Runs after the first switch, so rowNum and colNum already hold this
                        // element's sizes. With Dimsize 2 and 3 this allocates a 2-by-3 array, and
                        // the fourth Val (count 3) lands at [1,0].
                        case "direction":
                            int count = 0; 
                            lv.direction = new ExportParameterDirection[rowNum, colNum];
                            foreach (XElement direcEle in ele.Descendants(xmlns + "Val"))
                            {
                                lv.direction[count / colNum, count % colNum] = (ExportParameterDirection)Enum.Parse(typeof(ExportParameterDirection), direcEle.Value);                          
                                count++;
                            }
                            break;
                        case "inputIndex":
                            // Same row-major fill as direction, with each Val parsed as an
                            // integer; a Val count that does not fit rowNum by colNum throws, as
                            // in GetElementString2DArrayValue.
                            lv.inputIndex = new int[rowNum, colNum];
                            count = 0;
                            foreach (XElement eleInsideIndex in ele.Descendants(xmlns + "Val"))
                            {
                                lv.inputIndex[count / colNum, count % colNum] = int.Parse(eleInsideIndex.Value);
                                count++;
                            }
                            break;
                        case "outputIndex":
                            // Uses whatever sizes the first switch just read for this element, so
                            // the array's shape need not match inputIndex.
                            lv.outputIndex = new int[rowNum, colNum];
                            count = 0;
                            foreach (XElement eleInsideIndex in ele.Descendants(xmlns + "Val"))
                            {
                                lv.outputIndex[count / colNum, count % colNum] = int.Parse(eleInsideIndex.Value);
                                count++;
                            }
                            break;
                        default: break;
                    }
                }
            }
            return lv;
        }

        /// <summary>
        /// Reads the array's first Dimsize as the record count. A count of zero returns early and
        /// leaves the caller's array null, which Main treats as nothing to register.
        /// </summary>
        private static void SetVIInformationArray(XElement Array, ref viInformation[] viInformationArrayRef)
        {
            XElement dimsizeEle = Array.Element(xmlns + "Dimsize");
            Int32 dimSize = int.Parse(dimsizeEle.Value);
            if (dimSize == 0)
                return;
            viInformationArrayRef = new viInformation[dimSize];
            int count = 0;
            // Only direct Cluster children are converted, in document order. More Clusters than
            // Dimsize throw IndexOutOfRangeException, and fewer leave default records with null
            // fields that Main still passes to the parser.
            foreach (XElement cluster in Array.Elements(xmlns + "Cluster"))
                viInformationArrayRef[count++] = SetVIInformation(cluster);
        }

        /// <summary>
        /// Mirrors SetVIInformationArray for class records, with the same zero-count early return
        /// and the same Dimsize-versus-Cluster rules.
        /// </summary>
        private static void SetLVCLassInformationArray(XElement Array, ref lvClassInformation[] lvClassInformationArrayRef)
        {
            XElement dimsizeEle = Array.Element(xmlns + "Dimsize");
            Int32 dimSize = int.Parse(dimsizeEle.Value);
            if (dimSize == 0)
                return;
            lvClassInformationArrayRef = new lvClassInformation[dimSize];
            int count = 0;
            foreach (XElement cluster in Array.Elements(xmlns + "Cluster"))
                lvClassInformationArrayRef[count++] = SetLVCLassInformation(cluster);
        }

        // Now parse elements
        private static void Cluster(XElement cluster, 
                                    ref constructorParam constructorParamRef,
                                    ref generateInvokeParam generateInvokeParamRef)
        {
            // Get the cluster name first
            XElement clusterName = cluster.Element(xmlns + "Name");
            // A cluster without a Name child leaves clusterName null, so this throws
            // NullReferenceException, which ParseXML catches; unknown names are ignored.
            switch (clusterName.Value)
            {
                case "GenAssemblyConstructor":
                    GenAssemblyConstructor (cluster, ref constructorParamRef);
                    break;
                case "GenerateInteropAssembly":                    
                    GenerateInteropParam (cluster, ref generateInvokeParamRef);
                    break;
                default: break;
            }
        }
            
        
        // Parse arrays
        private static void Arrays(XElement Array, ref viInformation[] viInformationArrayRef, ref lvClassInformation[] lvClassInformationArrayRef)
        { 
            // Get the array name first
            XElement arrayName = Array.Element(xmlns + "Name");
            // As in Cluster, a missing Name child throws and is caught by ParseXML; arrays with
            // other names are skipped.
            switch (arrayName.Value)
            {
                case "SetVIInformationArray":
                    SetVIInformationArray (Array, ref viInformationArrayRef);
                    break;
                case "SetLVCLassInformationArray":
                    SetLVCLassInformationArray (Array, ref lvClassInformationArrayRef);
                    break;                                       
                default: break;
            }
        }



        /// <summary>
        /// Loads the whole file and dispatches each top-level element. On any exception it writes a
        /// console message and returns false; the ref arguments may already be partly filled, but
        /// Main then returns without using them.
        /// </summary>
        private static bool ParseXML(string xmlFilePath,
                                                    ref constructorParam constructorParamRef, 
                                                    ref generateInvokeParam generateInvokeParamRef,
                                                    ref viInformation[] viInformationArrayRef, 
                                                    ref lvClassInformation[] lvClassInformationArrayRef)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are parsed, but with XmlResolver set to null no external DTD or entity that
                // the document references is fetched.
                settings.DtdProcessing = DtdProcessing.Parse;
                settings.XmlResolver = null;
                XElement root;
                using (XmlReader reader = XmlReader.Create(xmlFilePath, settings))
                    root = XElement.Load(reader);
                // go to each Element
                foreach (XElement elem in root.Elements())
                {
                        // Top-level dispatch uses LocalName, so Cluster and Array match whatever
                        // their namespace, unlike the nested lookups built with xmlns.
                        switch (elem.Name.LocalName)
                    {
                        case "Cluster":
                            Cluster(elem, 
                                    ref constructorParamRef, 
                                    ref generateInvokeParamRef);
                            break;
                        case "Array":
                            Arrays(elem, ref viInformationArrayRef, ref lvClassInformationArrayRef);
                            break;
                        default: break;
                    }
                }
            }
            catch (Exception)
            {
                // This message is the only report of a failure; the exception itself is discarded.
                Console.WriteLine("Loading the XML, containing the parameters to GenAsseembly call, failed");
                return false;
            }
            return true;
        }


        /// <summary>
        /// args is never read; the input location is always the same file under the user's temp
        /// directory.
        /// </summary>
        public static void Main(string[] args)
        {           
            string tmpPath = Path.GetTempPath();
            // Resolves to parameters.xml inside an interoptemp folder of the path from
            // Path.GetTempPath.
            string inputPath = Path.Combine(tmpPath, "interoptemp", "parameters.xml");

            constructorParam constructorParam = new constructorParam();
            generateInvokeParam generateInvokeParam = new generateInvokeParam();
            viInformation[] viInformationArray = null;           
            lvClassInformation[] lvClassInformationArray = null;

            // After a failed parse nothing is built, and Main simply returns because it is void.
            if (!ParseXML(inputPath, ref constructorParam, ref generateInvokeParam, ref viInformationArray, ref lvClassInformationArray))
                return;
            // Constructor entries missing from the XML are passed as null, or false for
            // backwardCompatibility.
            GenAssembly genAssembly = new GenAssembly(constructorParam.outPath, constructorParam.assemblyName,
            constructorParam.spaceName, constructorParam.className, constructorParam.signFilePath, constructorParam.backwardCompatibility);
        
            // Every VI and class record is registered on this parser before
            // GenerateInteropAssembly runs.
            VIParser parser = genAssembly.Parser;
            // setVIinformation;
            if (viInformationArray != null)
            {
                // Includes any default records left when fewer Clusters than Dimsize were present.
                foreach (viInformation vi in viInformationArray)
                    parser.SetVIInformation(vi.libraryName, vi.viName, vi.methodName, vi.parameterArray,
                        vi.directionArray, vi.inputIndexArray, vi.outputIndexArray, vi.dataTypesArray, vi.documentation);
            }

            // setLVClassInformation;
            if (lvClassInformationArray != null)
            {
                foreach (lvClassInformation lv in lvClassInformationArray)
                    parser.SetLVClassInformation(lv.lvClassName, lv.parentClassPath, lv.viName, lv.methodName,
                    lv.parameterNumber, lv.parameterName, lv.direction, lv.inputIndex, lv.outputIndex,
                    lv.dataTypes, lv.IsProtected, lv.documentation);
            }

            // Called last, after all registration; exceptions from the library are not caught here
            // and leave Main.
            genAssembly.GenerateInteropAssembly(generateInvokeParam.lvVersion, generateInvokeParam.isJitTrackingEnabled,
                                generateInvokeParam.isJitOptimizerDisabled, generateInvokeParam.useVIException,
                                generateInvokeParam.genLVClass, generateInvokeParam.version, generateInvokeParam.isPlatform32Bit);
        }
    }
}
