/*
 * Writes a C++ header that mirrors a schema collection: an entry class with one member per
 * selected field, a parallel class that keeps a value per time stamp, and macros that create the
 * collection and register a decode callback for each field. Field selection goes through
 * GetFieldName, and a field whose short name comes back empty is left out of every section and
 * listed as removed in the leading comments. ParseFields reads such a header back into a selection
 * map by looking for the exact marker lines GenerateCode writes, so the two must change together.
 * ComplexTypeUsed decides which optional includes are needed, and the two type helpers map schema
 * types to C++ types and initializers.
 */
namespace SELLEVEX;

public class CodeGeneratorCpp : CodeGeneratorBase
{
    /// <summary>
    /// Describes this generator by pairing its display name and value with the ParseFields and
    /// GenerateCode delegates and the header extensions listed in ExtensionList.
    /// </summary>
    public new static OutputLanguage OutputLanguage()
    {
        return new OutputLanguageCpp {
            Name = "C++",
            Value = "Cpp",
            ExtensionList = ".h|.hpp",
            ParseFields = ParseFields,
            Generator = GenerateCode
        };
    }
    
    /// <summary>
    /// Writes the whole header in one pass and returns true once it is written; a failure to create
    /// the folder or the file surfaces as an exception, not as false.
    /// </summary>
    public static bool GenerateCode(string aGenerateOutputFolder,
        Dictionary<string, TWDSchemaEntry> aSchema,
        string aCollectionID,
        Dictionary<string, int> aFieldSelection,
        System.Windows.Controls.ListView? aGenerateOutputLog,
        string aGenerateOutputFileName)
    {
        // All generated names derive from the collection ID; for an ID of road this gives froad,
        // road_S, road_TS and roadExt, and below TWDroad and TWDroad_TS.
        var collectionVarName = "f" + aCollectionID;
        var shortCollectionID = aCollectionID + "_S";
        var timeStampedCollectionID = aCollectionID + "_TS";
        var extendedCollectionID = aCollectionID + "Ext";
        
        // The .h suffix is added here, so callers pass the output name without an extension.
        var generateOutputFile = aGenerateOutputFileName + ".h";
        var generateOutputFolder = aGenerateOutputFolder;

        var entryClassName = "TWD" + aCollectionID;
        var entryClassNameTS = "TWD" + timeStampedCollectionID;
        
        // The four collection types differ only in the IMB wrapper template and, for the last, in
        // using the time-stamped entry class.
        var binEntryType = "IMB::TWDCollection<" + entryClassName + ">";
        var shortBinEntryType = "IMB::TWDCollection_s<" + entryClassName + ">";
        var extendedBinEntryType = "IMB::TWDCollectionExt<" + entryClassName + ">";
        var binEntryTimestampedType = "IMB::TWDCollection<" + entryClassNameTS + ">";
        
        // Creates the folder and any missing parents; a folder that already exists is left as it
        // is.
        Directory.CreateDirectory(generateOutputFolder);

        using (var fs = new StreamWriter(Path.Combine(generateOutputFolder, generateOutputFile)))
        {
            WriteGenerationInfo(fs, "//");
            
            fs.WriteLine();
            
            foreach (var fieldType in aSchema)
            {
                if (GetFieldName(fieldType.Key, aFieldSelection).Length == 0)
                {
                    fs.WriteLine("// >> " + fieldType.Key + ": removed");
                }
            }
            
            fs.WriteLine();
            fs.WriteLine("#pragma once");
            fs.WriteLine();
            fs.WriteLine("#include <unordered_map>");
            fs.WriteLine("#include \"../imb/world/imb5ProtocolWorld.h\"");
            fs.WriteLine("#include \"../imb/world/w5collection.h\"");

            // The geometry and palette headers are included only when at least one selected field
            // uses one of those complex types, written with or without the complex: prefix.
            if (ComplexTypeUsed(aSchema, aFieldSelection, "geo") ||
                ComplexTypeUsed(aSchema, aFieldSelection, "geometrypoint") ||
                ComplexTypeUsed(aSchema, aFieldSelection, "geometrypart") ||
                ComplexTypeUsed(aSchema, aFieldSelection, "geometry") ||
                ComplexTypeUsed(aSchema, aFieldSelection, "extent"))
            {
                fs.WriteLine("#include \"../imb/world/w5geometry.h\"");
            }

            if (ComplexTypeUsed(aSchema, aFieldSelection, "palette") || ComplexTypeUsed(aSchema, aFieldSelection, "discretepalette") || ComplexTypeUsed(aSchema, aFieldSelection, "ramppalette"))
            {
                fs.WriteLine("#include \"../imb/world/w5palette.h\"");
            }
            
            fs.WriteLine();
            fs.WriteLine("class " + entryClassName);
            fs.WriteLine("{");
            
            fs.WriteLine("public: // fields");
            
            // Numeric and bool members get an initializer so they do not start undefined;
            // ParseFields later takes the member name from the text before any '='.
            foreach (var fieldType in aSchema)
            {
                var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
                if (shortFieldName.Length > 0)
                {
                    var cppType = WorldTypeToCppType(fieldType.Value.type, out var isComplex);
                    fs.WriteLine("    " + cppType + " " + shortFieldName + WorldTypeToCppInitializer(fieldType.Value.type) + ";");
                }
            }
            
            // This marker stops ParseFields, so it reads only the first class's fields and never
            // the key declarations or the second class, which repeats the fields marker.
            fs.WriteLine("public: // keys");
            
            foreach (var fieldType in aSchema)
            {
                var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
                if (shortFieldName.Length > 0)
                {
                    // One static inline key per field, which the register macros fill with the
                    // value returned at registration; the time-stamped class declares no keys and
                    // shares these.
                    fs.WriteLine("    static inline uint32_t key" + shortFieldName + ";");
                }
            }
            
            fs.WriteLine("};");
            fs.WriteLine();
            
            fs.WriteLine("class " + entryClassNameTS);
            fs.WriteLine("{");
            
            fs.WriteLine("public: // fields");
            
            // Each time-stamped member maps a time stamp to a value of the same C++ type, so one
            // object can hold one value per time stamp.
            foreach (var fieldType in aSchema)
            {
                var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
                if (shortFieldName.Length > 0)
                {
                    var cppType = WorldTypeToCppType(fieldType.Value.type, out var isComplex);
                    fs.WriteLine("    std::unordered_map<IMB::TWDTimeStamp, " + cppType + "> " + shortFieldName + ";");
                }
            }
            
            fs.WriteLine("// use keys from " + entryClassName);
            
            fs.WriteLine("};");
            fs.WriteLine();
            
            fs.WriteLine("#define COL_NAME_" + entryClassName + " \"" + aCollectionID + "\"");
            fs.WriteLine();
            
            // Each create macro expands to a getCollection call on the bin for one wrapper type,
            // so the macro chosen sets the kind of collection.
            fs.WriteLine("#define create_" + aCollectionID + "(aBin, aCollectionName) \\");
            fs.WriteLine("    aBin->getCollection<" + binEntryType + ">(aCollectionName);");
            fs.WriteLine();
            
            fs.WriteLine("#define create_" + shortCollectionID + "(aBin, aCollectionName) \\");
            fs.WriteLine("    aBin->getCollection<" + shortBinEntryType + ">(aCollectionName);");
            fs.WriteLine();
            
            fs.WriteLine("#define create_" + extendedCollectionID + "(aBin, aCollectionName) \\");
            fs.WriteLine("    aBin->getCollection<" + extendedBinEntryType + ">(aCollectionName);");
            fs.WriteLine();
            
            // Every registration line ends in a backslash so the whole set forms one macro; the
            // blank line written after the loop ends it.
            fs.WriteLine("#define register_" + aCollectionID + "(aCollection, aHelperObject) \\");
            
            foreach (var fieldType in aSchema)
            {
                var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
                if (shortFieldName.Length > 0)
                {
                    var cppType = WorldTypeToCppType(fieldType.Value.type, out var isComplex);
                    // Complex fields decode the raw value into the member, while simple fields are
                    // assigned directly through a register_field_ call named after the world type;
                    // for example, an int32 field uses register_field_int32.
                    if (isComplex)
                    {
                        fs.WriteLine("    " + entryClassName + "::key" + shortFieldName + " = aCollection->register_field_complex(\"" + fieldType.Key + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, auto aValue, auto & aClassName)-> void { aObject->" + shortFieldName + ".decode(aValue); }, \"complex:\" + " + cppType + "::fieldTypeStatic(), \"" + fieldType.Value.options + "\"); \\");
                    }
                    else
                    {
                        fs.WriteLine("    " + entryClassName + "::key" + shortFieldName + " = aCollection->register_field_" + fieldType.Value.type + "(\"" + fieldType.Key + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, const auto & aValue)-> void { aObject->" + shortFieldName + " = aValue; }, \"" + fieldType.Value.options + "\"); \\");
                    }
                }
            }
            
            fs.WriteLine();
            
            fs.WriteLine("#define create_" + timeStampedCollectionID + "(aBin, aCollectionName) \\");
            fs.WriteLine("    aBin->getCollection<" + binEntryTimestampedType + ">(aCollectionName);");
            fs.WriteLine();
            
            fs.WriteLine("#define register_" + timeStampedCollectionID + "(aCollection, aHelperObject) \\");
            
            // The same registration as above, except that each callback writes into the map entry
            // for the incoming time stamp, and the keys are still stored in the plain entry class.
            foreach (var fieldType in aSchema)
            {
                var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
                if (shortFieldName.Length > 0)
                {
                    var cppType = WorldTypeToCppType(fieldType.Value.type, out var isComplex);
                    if (isComplex)
                    {
                        fs.WriteLine("    " + entryClassName + "::key" + shortFieldName + " = aCollection->register_field_complex(\"" + fieldType.Key + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, auto aValue, auto & aClassName)-> void { aObject->" + shortFieldName + "[aTimeStamp].decode(aValue); }, \"complex:\" + " + cppType + "::fieldTypeStatic(), \"" + fieldType.Value.options + "\"); \\");
                    }
                    else
                    {
                        fs.WriteLine("    " + entryClassName + "::key" + shortFieldName + " = aCollection->register_field_" + fieldType.Value.type + "(\"" + fieldType.Key + "\", [aHelperObject](const auto & aID, auto aObject, auto aKey, auto aTimeStamp, const auto & aValue)-> void { aObject->" + shortFieldName + "[aTimeStamp] = aValue; }, \"" + fieldType.Value.options + "\"); \\");
                    }
                }
            }
            
            fs.WriteLine();
            
            // A usage sample for the three collection kinds, written inside a C++ block comment so
            // that it does not compile as part of the header.
            fs.WriteLine("    /*");
            fs.WriteLine("    normal");
            fs.WriteLine("    std::shared_ptr<" + binEntryType + "> " + collectionVarName + "; ");
            fs.WriteLine("    " + collectionVarName + " = create_" + aCollectionID + "(fWDBin, COL_NAME_" + entryClassName + ");");
            fs.WriteLine("    register_" + aCollectionID + "(" + collectionVarName + ", );");
            fs.WriteLine("    " + collectionVarName + "->onObjectCommit = [](auto aCollection, auto & aID, auto & aObject, auto aFieldChanged)-> void { };");
            fs.WriteLine("    " + collectionVarName + "->onNoObject = [](auto aCollection, auto & aID, auto & aObject) -> void { };");
            fs.WriteLine("    " + collectionVarName + "->onTruncate = [](auto aCollection) -> void { };");
            fs.WriteLine("    " + collectionVarName + "->inquire();");
            fs.WriteLine("    ");
            fs.WriteLine("    ext");
            fs.WriteLine("    std::shared_ptr<" + extendedBinEntryType + "> " + collectionVarName + ";");
            fs.WriteLine("    " + collectionVarName + " = create_" + extendedCollectionID + "(fWDBin, COL_NAME_" + entryClassName + ");");
            fs.WriteLine("    " + collectionVarName + "->onObjectCommit = [](auto aCollection, auto & aID, auto  aObject, auto aFieldChanged)-> void { };");
            fs.WriteLine("    " + collectionVarName + "->onObject = [](auto aCollection, auto & aID) -> " + entryClassName + " * { return nullptr; };");
            fs.WriteLine("    " + collectionVarName + "->onNoObject = [](auto aCollection, auto & aID) -> void { };");
            fs.WriteLine("    " + collectionVarName + "->onTruncate = [](auto aCollection) -> void { };");
            fs.WriteLine("    " + collectionVarName + "->inquire();");
            fs.WriteLine("    ");
            fs.WriteLine("    time stamped");
            fs.WriteLine("    std::shared_ptr<" + binEntryTimestampedType + "> " + collectionVarName + ";");
            fs.WriteLine("    " + collectionVarName + " = create_" + timeStampedCollectionID + "(fWDBin, COL_NAME_" + entryClassName + ");");
            fs.WriteLine("    register_" + timeStampedCollectionID + "(" + collectionVarName + ", );");
            fs.WriteLine("    rest is same as 'normal'");
            fs.WriteLine("    */");
        }
        
        aGenerateOutputLog?.Items.Add("generated '" + generateOutputFile + "'");

        return true;
    }

    /// <summary>
    /// Returns true as soon as one selected field's type, after a leading complex: prefix is
    /// dropped, equals the requested name ignoring case; for example, complex:Geometry matches
    /// geometry. Unselected fields are skipped, and an empty schema gives false.
    /// </summary>
    private static bool ComplexTypeUsed(Dictionary<string, TWDSchemaEntry> aSchema, Dictionary<string, int> aFieldSelection, string aComplexType)
    {
        foreach (var fieldType in aSchema)
        {
            var shortFieldName = GetFieldName(fieldType.Key, aFieldSelection);
            if (shortFieldName.Length > 0)
            {
                var type = fieldType.Value.type.StartsWith("complex:", StringComparison.OrdinalIgnoreCase) ? fieldType.Value.type["complex:".Length..] : fieldType.Value.type;
                if (aComplexType.Equals(type, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    } // ComplexTypeUsed
    
    /// <summary>
    /// Built-in world types map directly, with geometry flagged as complex in both spellings; every
    /// other type goes to CodeGenerator.FieldTypeToClassName with the IMB:: prefix, which also sets
    /// the complex flag. The matching here is case-sensitive.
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
            case "geometry":
            case "complex:geometry":
                aComplex = true;
                return "IMB::TWDGeometry";
        }
        
        return CodeGenerator.FieldTypeToClassName(aWorldType, out aComplex, "IMB::");
    } // WorldTypeToCppType

    /// <summary>
    /// Only the numeric types and bool get an initializer; strings, GUIDs, byte buffers and complex
    /// types get an empty string, so their members are declared without one.
    /// </summary>
    private static string WorldTypeToCppInitializer(string aWorldType)
    {
        switch (aWorldType)
        {
            case "double": return " = 0.0";
            case "single": return " = 0.0f";
            case "uint32":
            case "uint64":
            case "int32":
            case "int64": return " = 0";
            case "bool": return " = false";
        }
        
        return "";
    } // WorldTypeToCppInitializer

    public static new Dictionary<string, int> ParseFields(string aFileName)
    {
        var result = new Dictionary<string, int>();
        var state = 0;
        
        var cppLines = File.ReadAllLines(aFileName);
        
        foreach (var line in cppLines)
        {
            if (line.Trim().Equals("#pragma once", StringComparison.OrdinalIgnoreCase))
            {
                state = 1;
            }
            else if (line.Trim().Equals("public: // fields", StringComparison.OrdinalIgnoreCase))
            {
                state = 2;
            }
            else if (line.Trim().Equals("public: // keys", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            else
            {
                if (state == 0)
                {
                    if (line.StartsWith("// >> "))
                    {
                        var fieldName = line["// >> ".Length..].Split(':')[0].Trim();
                        result[fieldName] = 0;
                    }
                }
                else if (state == 2)
                {
                    // The name is the last word before any '='; for example, '    int32_t count =
                    // 0;' gives int32_t count, whose last word is count, and '    std::string
                    // name;' has no '=', so it gives name; with its semicolon stripped below.
                    var cppWords = line.Trim().Split('=')[0].Trim().Split(' ');
                    var fieldName = cppWords[^1].Trim();
                    
                    if (fieldName.EndsWith(';'))
                    {
                        fieldName = fieldName[..^1];
                    }

                    // A member line that has been commented out marks the field as deselected (0);
                    // any other line in this section selects it (1).
                    result[fieldName] = line.Trim().StartsWith("//") ? 0 : 1;
                }
            }
        }

        return result;
    } // ParseFields
    
} // CodeGeneratorCpp
