/*
 * Generates a Python module for one collection from a schema and reads such a module back into a
 * field selection. The class WD<id> sets one typed attribute per selected entry in __init__, holds
 * COLLECTION_NAME as a ClassVar, and offers register and create static methods; create is register
 * followed by inquire. Removed entries appear as "# >> " comments before the class. ParseFields
 * reads those comments and the "self." assignments inside __init__.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace SELLEVEX
{
    public class CodeGeneratorPython : CodeGeneratorBase
    {
        public static OutputLanguage OutputLanguage()
        {
            return new OutputLanguage { Name = "Python", Value = "Python", ExtensionList = ".py", ParseFields = ParseFields, Generator = GenerateCode};
        }

        public static bool GenerateCode(string aGenerateOutputFolder, Dictionary<string, TWDSchemaEntry> aSchema, string aCollectionID, Dictionary<string, Int32> aFieldSelection, ListView? aGenerateOutputLog, string aGenerateOutputFileName)
        {
            string lFileName = aGenerateOutputFileName + ".py";
            // The Python class uses the prefix "WD", unlike the "TWD" used by the C# and Delphi
            // generators.
            string lCollectionClass = "WD" + aCollectionID;

            string relOutputPathFile = aGenerateOutputFolder;
            Directory.CreateDirectory(relOutputPathFile);

            using (StreamWriter sw = new StreamWriter(Path.Combine(relOutputPathFile, lFileName)))
            {
                // output generation settings

                WriteGenerationInfo(sw, "#");

                // output code

                sw.WriteLine();

                sw.WriteLine("from uuid import UUID");

                sw.WriteLine("from typing import ClassVar");

                sw.WriteLine();

                sw.WriteLine("from imb.w5geometry import *");
                sw.WriteLine("from imb.w5collections import *");

                sw.WriteLine();

                // output disabled fields

                foreach (var kvp in aSchema)
                {
                    // The removed-field list follows the imports here but still precedes __init__,
                    // so ParseFields reads it while still in state 0.
                    if (GetFieldName(kvp.Key, aFieldSelection).Length == 0)
                        sw.WriteLine("# >> " + kvp.Key + ": removed");
                }

                // define class

                sw.WriteLine();
                sw.WriteLine();

                sw.WriteLine("class " + lCollectionClass + ":");
                sw.WriteLine("    def __init__(self):");
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldType = WorldTypeToPythonType(kvp.Value.type, out var lComplex);
                    string lFieldInitial = WorldTypeToPythonInitialValue(kvp.Value.type);

                    // For example, an "int32" entry named Count becomes "self.Count: int = 0", and
                    // a "string" entry gets type str with initial None.
                    sw.WriteLine("        self." + lFieldName + ": " + lFieldType + " = " + lFieldInitial);
                }
                sw.WriteLine();

                sw.WriteLine("    COLLECTION_NAME: ClassVar[str] = \"" + aCollectionID + "\"");

                sw.WriteLine();

                sw.WriteLine("    @staticmethod");
                sw.WriteLine("    def register(aBin, aCollectionName=None):");
                sw.WriteLine("        collection = aBin.get_collection(");
                // Class names up to 16 characters stay on one line with the collection name
                // argument; longer ones move the class to its own line. "WDCar" (5 characters)
                // takes the single-line form.
                if (lCollectionClass.Length <= 16)
                {
                    sw.WriteLine("            aCollectionName or " + lCollectionClass + ".COLLECTION_NAME, " + lCollectionClass);
                }
                else
                {
                    sw.WriteLine("            aCollectionName or " + lCollectionClass + ".COLLECTION_NAME,");
                    sw.WriteLine("            " + lCollectionClass);
                }
                sw.WriteLine("        )");
                sw.WriteLine("        return collection");

                sw.WriteLine();

                sw.WriteLine("    @staticmethod");
                // create registers and then calls inquire, so the caller receives a collection
                // that has already requested its current objects.
                sw.WriteLine("    def create(aBin, aCollectionName=None):");
                sw.WriteLine("        collection = " + lCollectionClass + ".register(aBin, aCollectionName)");
                sw.WriteLine("        collection.inquire()");
                sw.WriteLine("        return collection");
            }

            aGenerateOutputLog?.Items.Add("generated '" + lFileName + "'");
            return true;
        }

        public static Dictionary<string, Int32> ParseFields(string aFileName)
        {
            var lResult = new Dictionary<string, Int32>();

            // Only lines whose first token starts with "self." count: "self.Count: int = 0" yields
            // Count = 1 after TrimEnd(':'). A commented-out attribute line starts with "#", so it
            // is not read at all and does not produce a 0.
            int lState = 0; // 0: look for settings; 1: within constructor; 2: constructor ended
            foreach (string lLine in File.ReadAllLines(aFileName))
            {
                if (lLine.Trim().Equals("def __init__(self):", StringComparison.OrdinalIgnoreCase))
                {
                    lState = 1;
                    continue;
                }
                // Leaving state 1 ends attribute parsing, but the loop keeps reading to the end of
                // the file.
                if (lLine.Trim().StartsWith("COLLECTION_NAME = ", StringComparison.OrdinalIgnoreCase))
                {
                    lState = 2;
                    continue;
                }
                if (lState == 0)
                {
                    if (lLine.StartsWith("# >> "))
                    {
                        string[] lDisabledField = lLine.Substring("# >> ".Length).Split(':');
                        lResult[lDisabledField[0].Trim()] = 0;
                    }
                }
                if (lState == 1)
                {
                    string[] lParts = lLine.Trim().Split(' ');
                    if (lParts[0].StartsWith("self."))
                    {
                        string lFieldName = lParts[0].Substring("self.".Length).TrimEnd(':');
                        lResult[lFieldName] = 1;
                    }
                }
            }                

            return lResult;
        }


        private static string WorldTypeToPythonType(string aWorldType, out bool aComplex)
        {
            aComplex = false;
            // Both float widths map to float and all integer widths to int. Geometry marks
            // aComplex and uses WDGeometry, and unknown types defer to
            // CodeGenerator.FieldTypeToClassName.
            return aWorldType switch
            {
                "double" or "single" => "float",
                "uint64" or "uint32" or "int64" or "int32" => "int",
                "string" => "str", "bool" => "bool", "guid" => "uuid.UUID", "bytes" => "bytes", "complex:geometry" or "geometry" => (aComplex = true, "WDGeometry").Item2,
                _ => CodeGenerator.FieldTypeToClassName(aWorldType, out aComplex)
            };
        }

        private static string WorldTypeToPythonInitialValue(string aWorldType)
        {
            // Numeric types start at 0.0 or 0 and bool at False; every other type starts as None,
            // including str, bytes and guid.
            switch (aWorldType)
            {
                case "double":
                case "single":
                    return "0.0";
                case "uint64":
                case "uint32":
                case "int64":
                case "int32":
                    return "0";
                case "bool":
                    return "False";
            }
            return "None";
        }
    }
}
