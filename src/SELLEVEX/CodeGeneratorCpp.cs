/*
 * Generates a C++ header for one world collection, and reads such a header back into a field
 * selection. GenerateCode walks the schema several times in the same key order, and each pass
 * skips attributes for which GetFieldName returns an empty name. It writes removed-attribute
 * markers, conditional includes, a value class and a time-stamped class, then creation and
 * registration macros and a commented usage sample. ParseFields recovers the selection from the
 * markers and the field declarations, so a generated header can be edited and parsed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ListView = System.Windows.Controls.ListView;

namespace SELLEVEX
{
    public class CodeGeneratorCpp : CodeGeneratorBase
    {
        public static OutputLanguage OutputLanguage()
        {
            // The returned descriptor carries ParseFields and GenerateCode as delegates, so the
            // caller drives both reading and writing through it.
            return new OutputLanguageCpp()
            { 
                Name = "C++", 
                Value = "Cpp", 
                ExtensionList = ".h|.hpp",
                ParseFields = ParseFields,
                Generator = GenerateCode
            };
        }

        public static bool GenerateCode(string aGenerateOutputFolder, Dictionary<string, TWDSchemaEntry> aSchema, string aCollectionID, Dictionary<string, int> aFieldSelection, ListView? aGenerateOutputLog, string aGenerateOutputFileName)
        {
            // Every generated identifier derives from the collection ID. For ID "road" this gives
            // variable froad, classes TWDroad and TWDroad_TS, and macros create_road,
            // create_road_S, create_roadExt and create_road_TS.
            var lvariableName = "f" + aCollectionID;
            var lValueClassName = aCollectionID + "_S";                 // current _S
            var lTimeStampedValueClassName = aCollectionID + "_TS";
            var lExtClassName = aCollectionID + "Ext";
            var lGenerateOutputFileName = aGenerateOutputFileName + ".h";

            var lChosenClassName = "TWD" + aCollectionID;
            var lTimeStampedValueChosenClassName = "TWD" + lTimeStampedValueClassName;
            // lComplexType is a shared out target for WorldTypeToCppType; only the registration
            // passes read it, to choose between complex decoding and direct assignment.
            bool lComplexType;
            // These template instantiations are pasted into the macros and the usage sample. The
            // time-stamped one wraps the _TS class, and the other three wrap the value class.
            var lcpp = "IMB::TWDCollection<" + lChosenClassName + ">";
            var lcpp_s = "IMB::TWDCollection_s<" + lChosenClassName + ">";
            var lcpp_ext = "IMB::TWDCollectionExt<" + lChosenClassName + ">";
            var lcpp_ts = "IMB::TWDCollection<" + lTimeStampedValueChosenClassName + ">";

            var lGenerateOutputFolder = aGenerateOutputFolder;
            // Creates the folder if needed so the StreamWriter can open the file; an existing
            // header of the same name is overwritten.
            Directory.CreateDirectory(lGenerateOutputFolder);
            using (var lStreamWriter = new StreamWriter(IOPath.Combine(lGenerateOutputFolder, lGenerateOutputFileName)))
            {
                WriteGenerationInfo(lStreamWriter, "//");

                lStreamWriter.WriteLine();
                foreach (var lName in aSchema.Keys)
                {
                    if (GetFieldName(lName, aFieldSelection).Length == 0)
                        lStreamWriter.WriteLine("// >> " + lName + ": removed");
                }
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#pragma once");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#include <unordered_map>");
                lStreamWriter.WriteLine("#include \"../imb/world/imb5ProtocolWorld.h\"");
                lStreamWriter.WriteLine("#include \"../imb/world/w5collection.h\"");
                // The geometry and palette headers are included only when a selected attribute
                // uses one of the listed complex types. ComplexTypeUsed compares the types without
                // case and strips any "complex:" prefix.
                if (ComplexTypeUsed(aSchema, aFieldSelection, "geo") || ComplexTypeUsed(aSchema, aFieldSelection, "geometrypoint") || ComplexTypeUsed(aSchema, aFieldSelection, "geometrypart") || ComplexTypeUsed(aSchema, aFieldSelection, "geometry") || ComplexTypeUsed(aSchema, aFieldSelection, "extent"))
                    lStreamWriter.WriteLine("#include \"../imb/world/w5geometry.h\"");
                if (ComplexTypeUsed(aSchema, aFieldSelection, "palette") || ComplexTypeUsed(aSchema, aFieldSelection, "discretepalette") || ComplexTypeUsed(aSchema, aFieldSelection, "ramppalette"))
                    lStreamWriter.WriteLine("#include \"../imb/world/w5palette.h\"");
                lStreamWriter.WriteLine();

                // The value class has one public member per selected attribute, with numeric and
                // bool members initialized, followed by one static key per attribute that the
                // register_ macro fills.
                lStreamWriter.WriteLine("class " + lChosenClassName);
                lStreamWriter.WriteLine("{");
                // ParseFields searches for the exact "public: // fields" and "public: // keys"
                // lines, so their text must stay in step with the parser.
                lStreamWriter.WriteLine("public: // fields");
                foreach (var lName in aSchema.Keys)
                {
                    var lAttributeSchema = aSchema[lName];
                    var lFieldName = GetFieldName(lName, aFieldSelection);
                    if (lFieldName.Length > 0)
                        lStreamWriter.WriteLine("    " + WorldTypeToCppType(lAttributeSchema.type, out lComplexType) + " " + lFieldName + WorldTypeToCppInitializer(lAttributeSchema.type) + ";");
                }
                lStreamWriter.WriteLine("public: // keys");
                foreach (var lName in aSchema.Keys)
                {
                    var lFieldName = GetFieldName(lName, aFieldSelection);
                    if (lFieldName.Length > 0)
                        lStreamWriter.WriteLine("    static inline uint32_t key" + lFieldName + ";");
                }
                lStreamWriter.WriteLine("};");
                lStreamWriter.WriteLine();

                // The time-stamped class stores each attribute as a map from time stamp to value
                // and declares no keys of its own; its registration macro writes into the value
                // class's static keys instead.
                lStreamWriter.WriteLine("class " + lTimeStampedValueChosenClassName);
                lStreamWriter.WriteLine("{");
                lStreamWriter.WriteLine("public: // fields");
                foreach (var lName in aSchema.Keys)
                {
                    var lAttributeSchema = aSchema[lName];
                    var lFieldName = GetFieldName(lName, aFieldSelection);
                    if (lFieldName.Length > 0)
                        lStreamWriter.WriteLine("    std::unordered_map<IMB::TWDTimeStamp, " + WorldTypeToCppType(lAttributeSchema.type, out lComplexType) + "> " + lFieldName + ";");
                }
                lStreamWriter.WriteLine("// use keys from " + lChosenClassName);
                lStreamWriter.WriteLine("};");
                lStreamWriter.WriteLine();

                lStreamWriter.WriteLine("#define COL_NAME_" + lChosenClassName + " \"" + aCollectionID + "\"");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#define create_" + aCollectionID + "(aBin, aCollectionName) \\");
                lStreamWriter.WriteLine("    aBin->getCollection<" + lcpp + ">(aCollectionName);");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#define create_" + lValueClassName + "(aBin, aCollectionName) \\");
                lStreamWriter.WriteLine("    aBin->getCollection<" + lcpp_s + ">(aCollectionName);");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#define create_" + lExtClassName + "(aBin, aCollectionName) \\");
                lStreamWriter.WriteLine("    aBin->getCollection<" + lcpp_ext + ">(aCollectionName);");
                lStreamWriter.WriteLine();
                // The register_ macro body has one line per selected attribute, each ending with a
                // backslash continuation. The blank line written after the loop ends the macro,
                // and with no selected attributes the macro expands to nothing.
                lStreamWriter.WriteLine("#define register_" + aCollectionID + "(aCollection, aHelperObject) \\");
                foreach (var lName in aSchema.Keys)
                {
                    var lAttributeSchema = aSchema[lName];
                    var lFieldName = GetFieldName(lName, aFieldSelection);
                    if (lFieldName.Length > 0)
                    {
                        var lWorldDataType = lAttributeSchema.type;
                        var lClassName = WorldTypeToCppType(lWorldDataType, out lComplexType);
                        // Complex attributes go through register_field_complex, with a callback
                        // that decodes the raw value into the member and a type name built from
                        // the class's fieldTypeStatic. Other attributes use register_field_
                        // followed by the world type, so int32 gives register_field_int32, and
                        // assign the value directly.
                        if (lComplexType)
                        {
                            lStreamWriter.WriteLine("    " + lChosenClassName + "::key" + lFieldName + " = aCollection->register_field_complex(\"" + lName + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, auto aValue, auto & aClassName)-> void { aObject->" + lFieldName + ".decode(aValue); }, \"complex:\" + " + lClassName + "::fieldTypeStatic(), \"" + lAttributeSchema.options + "\"); \\");
                        }
                        else
                        {
                            // In both branches, the attribute's options string is written between
                            // quotes as the final argument.
                            lStreamWriter.WriteLine("    " + lChosenClassName + "::key" + lFieldName + " = aCollection->register_field_" + lWorldDataType + "(\"" + lName + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, const auto & aValue)-> void { aObject->" + lFieldName + " = aValue; }, \"" + lAttributeSchema.options + "\"); \\");
                        }
                    }
                }

                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#define create_" + lTimeStampedValueClassName + "(aBin, aCollectionName) \\");
                lStreamWriter.WriteLine("    aBin->getCollection<" + lcpp_ts + ">(aCollectionName);");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#define register_" + lTimeStampedValueClassName + "(aCollection, aHelperObject) \\");
                foreach (var lName in aSchema.Keys)
                {
                    var lAttributeSchema = aSchema[lName];
                    var lFieldName = GetFieldName(lName, aFieldSelection);
                    if (lFieldName.Length > 0)
                    {
                        var lWorldDataType = lAttributeSchema.type;
                        var lClassName = WorldTypeToCppType(lWorldDataType, out lComplexType);
                        if (lComplexType)
                        {
                            // This is the same registration as the value macro, except that each
                            // callback stores the value under its time stamp in the member map;
                            // the keys still go to the value class.
                            lStreamWriter.WriteLine("    " + lChosenClassName + "::key" + lFieldName + " = aCollection->register_field_complex(\"" + lName + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, auto aValue, auto & aClassName)-> void { aObject->" + lFieldName + "[aTimeStamp].decode(aValue); }, \"complex:\" + " + lClassName + "::fieldTypeStatic(), \"" + lAttributeSchema.options + "\"); \\");
                        }
                        else
                        {
                            lStreamWriter.WriteLine("    " + lChosenClassName + "::key" + lFieldName + " = aCollection->register_field_" + lWorldDataType + "(\"" + lName + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, const auto & aValue)-> void { aObject->" + lFieldName + "[aTimeStamp] = aValue; }, \"" + lAttributeSchema.options + "\"); \\");
                        }
                    }
                }


                lStreamWriter.WriteLine();
                // The usage sample sits inside a C++ block comment, so it lands in the header as
                // text only. It shows the normal, ext and time-stamped setups with empty event
                // handlers.
                lStreamWriter.WriteLine("    /*");
                lStreamWriter.WriteLine("    normal");
                lStreamWriter.WriteLine("    std::shared_ptr<" + lcpp + "> " + lvariableName + "; ");
                lStreamWriter.WriteLine("    " + lvariableName + " = create_" + aCollectionID + "(fWDBin, COL_NAME_" + lChosenClassName + ");");
                lStreamWriter.WriteLine("    register_" + aCollectionID + "(" + lvariableName + ", );");
                lStreamWriter.WriteLine("    " + lvariableName + "->onObjectCommit = [](auto aCollection, auto & aID, auto & aObject, auto aFieldChanged)-> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->onNoObject = [](auto aCollection, auto & aID, auto & aObject) -> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->onTruncate = [](auto aCollection) -> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->inquire();");
                lStreamWriter.WriteLine("    ");
                lStreamWriter.WriteLine("    ext");
                lStreamWriter.WriteLine("    std::shared_ptr<" + lcpp_ext + "> " + lvariableName + ";");
                lStreamWriter.WriteLine("    " + lvariableName + " = create_" + lExtClassName + "(fWDBin, COL_NAME_" + lChosenClassName + ");");
                lStreamWriter.WriteLine("    " + lvariableName + "->onObjectCommit = [](auto aCollection, auto & aID, auto  aObject, auto aFieldChanged)-> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->onObject = [](auto aCollection, auto & aID) -> " + lChosenClassName + " * { return nullptr; };");
                lStreamWriter.WriteLine("    " + lvariableName + "->onNoObject = [](auto aCollection, auto & aID) -> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->onTruncate = [](auto aCollection) -> void { };");
                lStreamWriter.WriteLine("    " + lvariableName + "->inquire();");
                lStreamWriter.WriteLine("    ");
                lStreamWriter.WriteLine("    time stamped");
                lStreamWriter.WriteLine("    std::shared_ptr<" + lcpp_ts + "> " + lvariableName + ";");
                lStreamWriter.WriteLine("    " + lvariableName + " = create_" + lTimeStampedValueClassName + "(fWDBin, COL_NAME_" + lChosenClassName + ");");
                lStreamWriter.WriteLine("    register_" + lTimeStampedValueClassName + "(" + lvariableName + ", );");
                lStreamWriter.WriteLine("    rest is same as 'normal'");
                lStreamWriter.WriteLine("    */");
            }
            // The log is optional, and nothing is recorded when it is null. Write errors from the
            // stream surface as exceptions rather than as a false result.
            aGenerateOutputLog?.Items.Add("generated '" + lGenerateOutputFileName + "'");

            return true;
        }

        /// <summary>
        /// Returns true as soon as any selected attribute has the requested type. The "complex:"
        /// prefix is stripped without regard to case, so "complex:Geometry" and "geometry" both
        /// match "geometry". Attributes with an empty field name are skipped, so a removed
        /// attribute never pulls in an include.
        /// </summary>
        private static bool ComplexTypeUsed(Dictionary<string, TWDSchemaEntry> aSchema, Dictionary<string, int> aFieldSelection, string aComplexType)
        {
            foreach (var lName in aSchema.Keys)
            {
                var lAttributeSchema = aSchema[lName];
                if (GetFieldName(lName, aFieldSelection).Length == 0)
                    continue;
                var lWorldDataType = lAttributeSchema.type;
                if (lWorldDataType.StartsWith("complex:", StringComparison.OrdinalIgnoreCase))
                    lWorldDataType = lWorldDataType.Substring("complex:".Length);
                if (aComplexType.Equals(lWorldDataType, StringComparison.OrdinalIgnoreCase))
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Known primitive world types map to fixed C++ types with aComplex false, and both
        /// spellings of geometry map to IMB::TWDGeometry as complex. Any other type is resolved by
        /// CodeGenerator.FieldTypeToClassName with the IMB:: prefix, which also sets aComplex. The
        /// switch is case-sensitive, so "Double" falls through to the default.
        /// </summary>
        private static string WorldTypeToCppType(string aWorldType, out bool aComplex)
        {
            aComplex = false;
            switch (aWorldType)
            {
                case "double": return "double";
                case "single": return "float";
                case "int64": return "int64_t";
                case "int32": return "int32_t";
                case "uint64": return "uint64_t";
                case "uint32": return "uint32_t";
                case "string": return "std::string";
                case "bool": return "bool";
                case "guid": return "GUID";
                case "bytes": return "IMB::TByteBuffer";
                case "complex:geometry":
                case "geometry":
                    aComplex = true;
                    return "IMB::TWDGeometry";
                default: return CodeGenerator.FieldTypeToClassName(aWorldType, out aComplex, "IMB::");
            }
        }

        /// <summary>
        /// Only numeric and bool members get an initializer, returned with its leading " = " so it
        /// can follow the member name directly. String, guid, bytes and complex types get an empty
        /// string.
        /// </summary>
        private static string WorldTypeToCppInitializer(string aWorldType)
        {
            switch (aWorldType)
            {
                case "double": return " = 0.0";
                case "single": return " = 0.0f";
                case "uint32": case "uint64": case "int32": case "int64": return " = 0";
                case "bool": return " = false";
                default: return "";
            }
        }

        public static Dictionary<string, int> ParseFields(string aFileName)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            var lLines = File.ReadAllLines(aFileName);
            int lParseState = 0;
            foreach (var lLine in lLines)
            {
                if (lLine.Trim().Equals("#pragma once", StringComparison.OrdinalIgnoreCase))
                {
                    lParseState = 1;
                }
                else if (lLine.Trim().Equals("public: // fields", StringComparison.OrdinalIgnoreCase))
                {
                    lParseState = 2;
                }
                else if (lLine.Trim().Equals("public: // keys", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                else if (lParseState == 0)
                {
                    if (lLine.StartsWith("// >> "))
                    {
                        // Example: "// >> speed: removed" yields id "speed" with selection 0; a
                        // later entry for the same name replaces an earlier one.
                        var id = lLine.Substring("// >> ".Length).Split(':')[0].Trim();
                        result[id] = 0;
                    }
                }
                else if (lParseState == 2)
                {
                    var lWords = lLine.Split('=')[0].Trim().Split(' ');
                    // The last space-separated word before any initializer is taken as the field
                    // name. Example: " double speed = 0.0;" gives "speed". This ties the parser to
                    // the exact declaration layout.
                    var lName = lWords[lWords.Length - 1].Trim();
                    if (lName.EndsWith(';'))
                        lName = lName.Substring(0, lName.Length - 1);

                    // A declaration the user has turned into a comment counts as removed (0), and
                    // an active one as kept (1). The name stays parseable after commenting out,
                    // because the "//" ends up in an earlier word.
                    result[lName] = lLine.Trim().StartsWith("//") ? 0 : 1;
                }
            }
            return result;

        }
    }
}
