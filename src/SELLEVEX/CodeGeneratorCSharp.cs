/*
 * Generates a C# source file for one collection from a schema and reads such a file back into a
 * field selection. GenerateCode walks the schema several times in the same order. It writes a
 * commented list of removed fields, one public field per selected entry, a static UInt32 key per
 * field, and Register/RegisterFields methods that attach a decoding callback to each field.
 * ParseFields rebuilds the name-to-0/1 map that GenerateCode takes as aFieldSelection. It reads
 * the removed-field lines and the block between the "// fields" and "// keys with fields" markers.
 * OutputLanguage hands both methods to the caller as delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace SELLEVEX
{
    public class CodeGeneratorCSharp : CodeGeneratorBase
    {
        public static OutputLanguage OutputLanguage()
        {
            // The caller uses ParseFields and GenerateCode through these delegates, so both must
            // keep the signatures the OutputLanguage properties expect.
            return new OutputLanguage { Name = "C#", Value = "Csharp", ExtensionList = ".cs", ParseFields = ParseFields, Generator = GenerateCode };
        }

        /// <summary>
        /// For collection ID "Car" this writes class TWDCar and uses TWDCollection&lt;TWDCar&gt; as
        /// the registered collection type. The file is aGenerateOutputFileName plus ".cs" inside
        /// aGenerateOutputFolder. The result is always true; I/O errors surface as exceptions.
        /// </summary>
        public static bool GenerateCode(string aGenerateOutputFolder, Dictionary<string, TWDSchemaEntry> aSchema, string aCollectionID, Dictionary<string, Int32> aFieldSelection, ListView? aGenerateOutputLog, string aGenerateOutputFileName)
        {
            string lFileName = aGenerateOutputFileName + ".cs";
            string lCollectionType = "TWD" + aCollectionID;
            string lCollectionTypeWD = "TWDCollection<" + lCollectionType + ">";

            string relOutputPathFile = aGenerateOutputFolder;
            // CreateDirectory does nothing when the folder already exists, so regenerating into
            // the same folder is fine.
            Directory.CreateDirectory(relOutputPathFile);

            // StreamWriter with a path creates or overwrites the file, so earlier output with the
            // same name is replaced.
            using (StreamWriter sw = new StreamWriter(Path.Combine(relOutputPathFile, lFileName)))
            {
                // output generation settings

                WriteGenerationInfo(sw, "//");

                // output disabled fields

                sw.WriteLine();
                // An empty result from GetFieldName marks a schema entry as removed. It is written
                // as "// >> key: removed" ahead of the code, where ParseFields reads it back as 0,
                // so a deselection survives a regenerate and reparse cycle.
                foreach (var kvp in aSchema)
                {
                    if (GetFieldName(kvp.Key, aFieldSelection).Length == 0)
                        sw.WriteLine("// >> " + kvp.Key + ": removed");
                }

                // output code

                sw.WriteLine();

                // ParseFields treats this exact trimmed line as the end of the header, so it must
                // stay the first code line and stay unchanged.
                sw.WriteLine("using System;");
                sw.WriteLine();

                sw.WriteLine("namespace IMB");
                sw.WriteLine("{");

                sw.WriteLine("    public class " + lCollectionType);
                sw.WriteLine("    {");

                // ParseFields reads field declarations only between this marker and "// keys with
                // fields", so nothing but "type name;" lines may be written between them.
                sw.WriteLine("        // fields");
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    // The schema's world type is mapped to a C# type; for example, an entry of
                    // type "single" named Speed becomes "public float Speed;".
                    sw.WriteLine("        public " + WorldTypeToCsharpType(kvp.Value.type, out var lComplex) + " " + lFieldName + ";");
                }

                sw.WriteLine();

                sw.WriteLine("        // keys with fields");
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    // These static key slots are filled in RegisterFields from the value each
                    // registration call returns.
                    sw.WriteLine("        public static UInt32 Key" + lFieldName + ";");
                }

                sw.WriteLine();

                // CollectionName is the default argument of the generated Register, so callers
                // that omit a name use aCollectionID.
                sw.WriteLine("       public const string CollectionName = \"" + aCollectionID + "\";");

                sw.WriteLine();

                sw.WriteLine("        // register fields");

                sw.WriteLine("        public static " + lCollectionTypeWD + " Register(TWDBin aBin, string aCollectionName = CollectionName)");
                sw.WriteLine("        {");
                sw.WriteLine("            var collection = aBin.GetCollection<" + lCollectionType + ">(aCollectionName);");
                sw.WriteLine("            RegisterFields(collection);");
                sw.WriteLine("            return collection;");
                sw.WriteLine("        }");

                sw.WriteLine();

                sw.WriteLine("        public static void RegisterFields(TWDCollection<" + lCollectionType + "> aCollection)");
                sw.WriteLine("        {");
                foreach (var kvp in aSchema)
                {
                    // connect fields
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldType = WorldTypeToCsharpType(kvp.Value.type, out var lComplex);
                    // Complex types register through Register_field_complex. Their lambda creates
                    // the field object on the first value (??=) and decodes the raw bytes into it,
                    // and their type string is "complex:" plus the class's FieldTypeStatic. Other
                    // types call Register_field_<world type>, for example Register_field_double,
                    // with a lambda that assigns the value directly. Each call passes the schema
                    // options as a string literal.
                    if (lComplex)
                    {
                        sw.WriteLine("            " + lCollectionType + ".Key" + lFieldName + " = aCollection.Register_field_complex(\"" + kvp.Key + "\", (aID, aObject, aKey, aTimeStamp, aValue, aClassName) => { aObject." + lFieldName + " ??= new " + lFieldType + "(); aObject." + lFieldName + ".Decode(new TByteBuffer(aValue));}, \"complex:\" + " + lFieldType + ".FieldTypeStatic, \"" + kvp.Value.options + "\");");
                    }
                    else
                    {
                        // simple field definitions
                        sw.WriteLine("            " + lCollectionType + ".Key" + lFieldName + " = aCollection.Register_field_" + kvp.Value.type + "(\"" + kvp.Key + "\", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject." + lFieldName + " = aValue;}, \"" + kvp.Value.options + "\");");
                    }
                }
                sw.WriteLine("        }");

                sw.WriteLine();

                // connect callbacks

                sw.WriteLine("        /*");
                sw.WriteLine("        //default way to connect to collection");
                sw.WriteLine($"        TWDCollection<{lCollectionType}> collection = {lCollectionType}.Register(aBin);");
                sw.WriteLine("        //methods to handle events");
                sw.WriteLine("        //collection.OnObject += (aCollection, aID, aClassName) => { return new " + lCollectionType + "(); }; // optional, create new objects manually");
                sw.WriteLine("        collection.OnObjectCommit += (aCollection, aID, aObject, aFieldChanged) => { }; // called when object was processed from data stream");
                sw.WriteLine("        collection.OnNoObject += (aCollection, aID) => { }; //  called when object was remotely removed from collection");
                sw.WriteLine("        collection.OnTruncate += (aCollection) => { }; // called when all objects where removed from collection");
                sw.WriteLine("        collection.OnFrameCommit += (aCollection) => { }; // called when a complete event stream frame was processed");
                sw.WriteLine("        collection.Inquire(); // inquire initial set of objects");
                sw.WriteLine("        */");

                sw.WriteLine("    }");
                sw.WriteLine("}");
            }

            // The log entry is only added when a ListView was supplied.
            aGenerateOutputLog?.Items.Add("generated '" + lFileName + "'");
            return true;
        }

        private static string WorldTypeToCsharpType(string aWorldType, out bool aComplex)
        {
            aComplex = false;
            // Each arm evaluates to a type name. The geometry arm uses a tuple to set aComplex
            // inside the switch expression and returns Item2. Unknown types go to
            // CodeGenerator.FieldTypeToClassName, which sets aComplex itself.
            return aWorldType switch
            {
                "double" => "double",
                "single" => "float",
                "int64" => "Int64",
                "int32" => "Int32",
                "uint64" => "UInt64",
                "uint32" => "UInt32",
                "string" => "string",
                "bool" => "bool",
                "guid" => "Guid",
                "bytes" => "byte[]",
                "complex:geometry" or "geometry" => (aComplex = true, "TWDGeometry").Item2,
                _ => CodeGenerator.FieldTypeToClassName(aWorldType, out aComplex)
            };
        }

        /// <summary>
        /// Each field name maps to 1 when active and 0 when removed or commented out; a later line
        /// for the same name overwrites an earlier one. lState moves from the header (0) to the
        /// code (1) to the field block (2), and reading stops at the keys marker.
        /// </summary>
        public static Dictionary<string, Int32> ParseFields(string aFileName)
        {
            var lResult = new Dictionary<string, Int32>();

            int lState = 0; // 0: look for settings; 1: looking for class; 2: within class
            foreach (string lLine in File.ReadAllLines(aFileName))
            {
                // Marker checks run before the state-specific handling, so marker lines themselves
                // are never taken as fields.
                if (lLine.Trim().Equals("using System;", StringComparison.OrdinalIgnoreCase))
                {
                    lState = 1;
                    continue;
                }
                if (lLine.Trim().Equals("// fields", StringComparison.OrdinalIgnoreCase))
                {
                    lState = 2;
                    continue;
                }
                // Stopping here keeps the key declarations such as KeySpeed from being read as
                // fields.
                if (lLine.Trim().Equals("// keys with fields", StringComparison.OrdinalIgnoreCase))
                    break;
                if (lState == 0)
                {
                    if (lLine.StartsWith("// >> "))
                    {
                        // The name is the text before the first colon: "// >> Speed: removed"
                        // gives "Speed".
                        string[] lDisabledField = lLine.Substring("// >> ".Length).Split(':');
                        lResult[lDisabledField[0].Trim()] = 0;
                    }
                }
                if (lState == 2)
                {
                    // The last space-separated token is the name. "// public double Speed;" yields
                    // Speed = 0 because the line starts with "//", while "public Int32 Count;"
                    // yields Count = 1. A blank line in this block yields the empty name with 1.
                    string[] lParts = lLine.Trim().Split(' ');
                    string lFieldName = lParts[^1].Trim();
                    if (lFieldName.EndsWith(';'))
                        lFieldName = lFieldName[..^1];

                    lResult[lFieldName] = lLine.Trim().StartsWith("//") ? 0 : 1;
                }
            }

            return lResult;
        }
    }
}
