using System.Linq;

namespace SELLEVEX;

public class OutputLanguageCppOmniTrans : OutputLanguage
{
    /// <summary>
    /// Accepts a file only if the base check passes and the name without its extension ends in a
    /// dot-part of ot, ignoring case; roads.ot.h gives roads.ot and then ot, while roads.h gives a
    /// single part and is rejected.
    /// </summary>
    public override bool Matches(string aFileName)
    {
        if (base.Matches(aFileName))
        {
            var hashBaseFileName = Path.GetFileNameWithoutExtension(aFileName);
            var splits = hashBaseFileName.Split('.');
            return  splits.Length >= 2 && splits.Last().Equals("ot", StringComparison.OrdinalIgnoreCase);
        }
        
        return false;
    } // Matches
    
    /// <summary>
    /// Strips two extensions, so roads.ot.h becomes roads; GenerateCode then appends .ot.h again,
    /// so the two names match.
    /// </summary>
    public override string GenerateOutputFileNameFromFileName(string aFileName)
    {
        var newName = Path.GetFileNameWithoutExtension(aFileName);
        return Path.GetFileNameWithoutExtension(newName);
    } // GenerateOutputFileNameFromFileName

} // OutputLanguageCppOmniTrans

public class CodeGeneratorCppOmniTrans : CodeGeneratorBase
{
    /// <summary>
    /// Describes this generator under its own name and value, with the ParseFields and GenerateCode
    /// of this class and the same header extensions.
    /// </summary>
    public new static OutputLanguage OutputLanguage()
    {
        return new OutputLanguageCppOmniTrans {
            Name = "OmniTrans",
            Value = "OT",
            ExtensionList = ".h|.hpp",
            ParseFields = ParseFields,
            Generator = GenerateCode
        };
    }

    // sample FieldRecord => // >> id: 1
    // sample FieldRecord => // >> labels: 0
    // sample FieldRecord => // >> state: 1
    public static new Dictionary<string, int> ParseFields(string aFileName)
    {
        var result = new Dictionary<string, int>();
        
        var cppLines = File.ReadAllLines(aFileName);
        
        foreach (var line in cppLines)
        {
            if (line.Trim().Equals("#pragma once", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            
            if (line.StartsWith("// >> "))
            {
                var fieldDetails = line["// >> ".Length..].Split(':');
                var fieldName = fieldDetails[0].Trim();

                var value = 0;
                if (fieldDetails.Length > 1 && !int.TryParse(fieldDetails[1].Trim(), out value))
                {
                    value = 0;
                }
                
                result[fieldName] = value;
            }
        }

        return result;
    } // ParseFields

    /// <summary>
    /// Each selection value is a role code. A code of 0 or less omits the field. Codes 1 to 999
    /// make it a Ruby array parameter with an Arr suffix, and 1000 and above a scalar parameter.
    /// Codes below 10000 get an attribute key, 10001 marks the truncation parameter, and only codes
    /// under 2000 write data per object. A field named baseBin is never a parameter; a positive
    /// code for it switches to create_collection_base.
    /// </summary>
    public static bool GenerateCode(string aGenerateOutputFolder,
        Dictionary<string, TWDSchemaEntry> aSchema,
        string aCollectionID,
        Dictionary<string, int> aFieldSelection,
        System.Windows.Controls.ListView? aGenerateOutputLog,
        string aGenerateOutputFileName)
    {
        var generateOutputFile = aGenerateOutputFileName + ".ot.h";
        var generateOutputFolder = aGenerateOutputFolder;
        
        Directory.CreateDirectory(generateOutputFolder);

        using (var fs = new StreamWriter(Path.Combine(generateOutputFolder, generateOutputFile)))
        {
            WriteGenerationInfo(fs, "//");
            
            fs.WriteLine();

            // Fields are ordered by role code so that array parameters come before scalars;
            // OrderBy is stable, so equal codes keep the map's order. The query is lazy and is run
            // again by each loop below, and every loop sees the same order.
            var fieldNames = aFieldSelection
                .OrderBy(p => p.Value)
                .Select(p => p.Key);

            foreach (var fieldName in fieldNames)
            {
                // Every field, including those with code 0, is written as a marker so that
                // ParseFields can restore the full selection.
                fs.WriteLine($"// >> {fieldName}: {aFieldSelection[fieldName]}");
            }
            
            fs.WriteLine();
            fs.WriteLine("#pragma once");
            fs.WriteLine();
            fs.WriteLine("#include \"../plugin/RubyIMBPlugin.h\"");
            fs.WriteLine();
            // Dots in the output name become underscores, since a C++ identifier cannot contain
            // them; roads.v2 gives OtRubyIMBSend_roads_v2.
            fs.WriteLine("static VALUE OtRubyIMBSend_" + aGenerateOutputFileName.Replace(".", "_") + "(VALUE self");
            
            // objectIDGen stays the literal 0 unless a selected DIMENSION_ID field is in the
            // schema; later branches compare against that literal to choose between plain IDs and
            // IDs combined with a dimension.
            var objectIDGen = "0";
            var baseBinFound = false;
            foreach (var fieldName in fieldNames)
            {
                var data = aFieldSelection[fieldName];
                
                if (fieldName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                {
                    baseBinFound = data > 0;
                    continue;
                }

                if (data > 0)
                {
                    if (data < 1000)
                    {
                        fs.WriteLine($"    , VALUE {fieldName}Arr");
                    }
                    else
                    {
                        fs.WriteLine($"    , VALUE {fieldName}");
                    }
                    
                    if (aSchema.TryGetValue(fieldName, out var schemaEntry))
                    {
                        if (fieldName.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            objectIDGen = WorldTypeToOTFieldAccessValueForID(schemaEntry.type, fieldName, data < 1000);
                        }
                    }
                }
            } // foreach fieldName
            
            fs.WriteLine(")");
            fs.WriteLine("{");
            fs.WriteLine("    STANDARD_RUBYMETHOD_BEGIN");
            fs.WriteLine();
            
            // firstFieldName is the first selected field found in the schema; its array's length
            // sets the number of objects, and its key also stores each object ID.
            string? firstFieldName = null;
            foreach (var fieldName in fieldNames)
            {
                var data = aFieldSelection[fieldName];
                
                if (fieldName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (data > 0)
                {
                    if (aSchema.TryGetValue(fieldName, out var schemaEntry))
                    { 
                        firstFieldName = firstFieldName ?? fieldName;
                    
                        if (data < 1000)
                        {
                            fs.WriteLine($"    ruby->rb_check_type({fieldName}Arr, ruby->T_ARRAY());");
                        }
                        else if (schemaEntry.type != "double" && schemaEntry.type != "single")
                        {
                            fs.WriteLine($"    ruby->rb_check_type({fieldName}, ruby->T_FIXNUM());");
                        }
                    } // if data
                }
            } // foreach fieldName

            firstFieldName = firstFieldName ?? "## no fields found ##";
            
            fs.WriteLine();
            // Every array is indexed with the same i, up to the length of the first field's array.
            fs.WriteLine($"    int num_entries = ruby->ArrayLen({firstFieldName}Arr);");
            if (objectIDGen == "0")
            {
                fs.WriteLine("    ruby_imb->write(\"starting upload of \" + std::to_string(num_entries) + \" objects to " + aCollectionID + "\\n\");");
            }
            else
            {
                fs.WriteLine($"    ruby_imb->write(\"starting upload of \" + std::to_string(num_entries) + \" objects to {aCollectionID} on dimension \" + std::to_string({objectIDGen}) + \"\\n\");");
            }

            fs.WriteLine();
            // A selected baseBin switches the call to create_collection_base; otherwise plain
            // create_collection is used.
            fs.WriteLine($"    auto collection = ruby_imb->create_collection{(baseBinFound ? "_base" : "")}(\"{aCollectionID}\");");
            
            fs.WriteLine();
            var fieldNameTruncate = "";
            foreach (var fieldName in fieldNames)
            {
                var data = aFieldSelection[fieldName];
                
                if (fieldName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Codes 1 to 9999 register an attribute key, with the wire type taken from the
                // schema type; for example, code 1500 on a double field registers it as wt64Bit
                // and later writes it as a scalar. Code 10001 instead names the truncation
                // parameter and is neither registered nor written per object.
                if (data is > 0 and < 10000)
                {
                    if (aSchema.TryGetValue(fieldName, out var schemaEntry))
                    { 
                        fs.WriteLine($"    auto key{fieldName} = collection->registerAttributeName(\"{fieldName}\", {WorldTypeToCppWireType(schemaEntry.type)}, \"{schemaEntry.type}\");");
                    }
                    else
                    {
                        fs.WriteLine("    // ## " + fieldName + " NOT found in schema");
                    }
                }
                else if (data == 10001)
                {
                    fieldNameTruncate = fieldName;
                }
            } // foreach fieldName
            
            fs.WriteLine();
            
            // Truncation code is emitted only when some field has code 10001; the dimension
            // variant is also passed the dimension expression.
            if (fieldNameTruncate.Length > 0)
            {
                if (objectIDGen == "0")
                {
                    fs.WriteLine("    ruby_imb->test_truncate_collection(collection, " + fieldNameTruncate + ");");
                }
                else
                {
                    fs.WriteLine($"    ruby_imb->test_truncate_collection_on_dimension_id(collection, {fieldNameTruncate}, {objectIDGen});");
                }
                fs.WriteLine();
            }

            // The buffer, the loop header and the ID writes are emitted once, on the first
            // selected field that is not baseBin, and that field's array also supplies each
            // object_id.
            var firstBinEntry = true;
            
            foreach (var fieldName in fieldNames)
            {
                var data = aFieldSelection[fieldName];
                
                if (fieldName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (data > 0)
                {
                    if (firstBinEntry)
                    {
                        fs.WriteLine("    IMB::TByteBuffers buffer;");
                        fs.WriteLine("    for (int i = 0; i < num_entries; ++i)");
                        fs.WriteLine("    {");
                        fs.WriteLine("        auto object_id = ruby->AsLong(ruby->rb_ary_entry(" + fieldName + "Arr, i));");
                        
                        // With a dimension, the object GUID combines the object ID and the
                        // dimension, and both values are also written under their own keys;
                        // without one, only the ID and the first field's key are written.
                        if (objectIDGen != "0")
                        {
                            fs.WriteLine("        auto dimension_id = " + objectIDGen + ";");
                            fs.WriteLine("        auto id = IMB::worldIDAndDimension(object_id, dimension_id);");
                            fs.WriteLine("        buffer += IMB::TByteBuffer::bb_key_guid(IMB::keyObjectID, id);");
                            fs.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(key" + firstFieldName + ", object_id);");
                            fs.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(keyDIMENSION_ID, dimension_id);");
                        }
                        else
                        {
                            fs.WriteLine("        auto id = IMB::worldIDAndDimension(object_id);");
                            fs.WriteLine("        buffer += IMB::TByteBuffer::bb_key_guid(IMB::keyObjectID, id);");
                            fs.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(key" + firstFieldName + ", object_id);");
                        }
                        
                        firstBinEntry = false;
                    }

                    if (aSchema.TryGetValue(fieldName, out var schemaEntry))
                    {
                        // The first field and DIMENSION_ID were already written with the ID. Codes
                        // 1 to 999 read element i of the array, 1000 to 1999 write the same scalar
                        // for every object, and higher codes write nothing.
                        if (!fieldName.Equals(firstFieldName, StringComparison.OrdinalIgnoreCase) && !fieldName.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            switch (data)
                            {
                                case < 1000:
                                    fs.WriteLine($"        buffer += IMB::TByteBuffer::bb_key_{WorldTypeToByteBufferType(schemaEntry.type)}(key{fieldName}, {WorldTypeToOTFieldAccessArray(schemaEntry.type, fieldName)});");
                                    break;
                                case < 2000:
                                    fs.WriteLine($"        buffer += IMB::TByteBuffer::bb_key_{WorldTypeToByteBufferType(schemaEntry.type)}(key{fieldName}, {WorldTypeToOTFieldAccessValue(schemaEntry.type, fieldName)});");
                                    break;
                            }
                        }
                    } // if data
                }
            } // foreach fieldName

            // The commit inside the loop passes imbMaxCollectionStreamSize, while the commit after
            // the loop sends whatever is left in the buffer.
            if (!firstBinEntry)
            {
                fs.WriteLine($"        ruby_imb->commit_collection(buffer, collection, imbMaxCollectionStreamSize);");
                fs.WriteLine("    }");
            }
            fs.WriteLine("    ruby_imb->commit_collection(buffer, collection);");
            
            fs.WriteLine("    ruby_imb->write(\"finished upload to " + aCollectionID + "\\n\");");
            
            fs.WriteLine("    return 1;");
            fs.WriteLine("    STANDARD_RUBYMETHOD_END");
            fs.WriteLine("}");
            fs.WriteLine();
        }
        
        aGenerateOutputLog?.Items.Add("generated '" + generateOutputFile + "'");

        return true;
    }

    /// <summary>
    /// Doubles map to wt64Bit, singles to wt32Bit, and integers and bool to wtVarInt; every type
    /// not listed, strings and geometry included, falls back to wtLengthDelimited.
    /// </summary>
    private static string WorldTypeToCppWireType(string aWorldType)
    {
        switch (aWorldType)
        {
            case "double":
                return "wt64Bit";
            case "single":
                return "wt32Bit";
            case "uint64":
            case "uint32":
            case "int64":
            case "int32":
            case "bool":
                return "wtVarInt";
        }
        
        return "wtLengthDelimited";
    } // WorldTypeToCppWireType

    /// <summary>
    /// Builds the C++ expression that reads element i of the field's array parameter, consistent
    /// with WorldTypeToByteBufferType for the same type; geometry is read as WKT text and encoded,
    /// and signed integers, bool and any other unlisted type are read with AsLong.
    /// </summary>
    private static string WorldTypeToOTFieldAccessArray(string aWorldType, string aFieldName)
    {
        switch (aWorldType)
        {
            case "double":
            case "single":
                return $"ruby->AsDouble(ruby->rb_ary_entry({aFieldName}Arr, i))";
            case "uint64":
            case "uint32":
                return $"ruby->AsUnsigned(ruby->rb_ary_entry({aFieldName}Arr, i))";
            case "string":
                return $"ruby->AsString(ruby->rb_ary_entry({aFieldName}Arr, i))";
            case "complex:geometry":
                return $"ruby_imb->wkt2geometry(ruby->AsString(ruby->rb_ary_entry({aFieldName}Arr, i)))->encode()";
        }
        
        return $"ruby->AsLong(ruby->rb_ary_entry({aFieldName}Arr, i))";
    } // WorldTypeToOTFieldAccessArray

    /// <summary>
    /// The scalar counterpart uses the rb_num2 conversions on the parameter itself, with
    /// rb_num2long for signed integers, bool and any unlisted type.
    /// </summary>
    private static string WorldTypeToOTFieldAccessValue(string aWorldType, string aFieldName)
    {
        switch (aWorldType)
        {
            case "double":
            case "single":
                return $"ruby->rb_num2dbl({aFieldName})";
            case "uint64":
            case "uint32":
                return $"ruby->rb_num2ulong({aFieldName})";
            case "string":
                return $"ruby->#UNSUPPORTED#({aFieldName})";
        }
        
        return $"ruby->rb_num2long({aFieldName})";
    } // WorldTypeToOTFieldAccessValue

    /// <summary>
    /// A dimension ID is one value per call, so an array parameter is read from its first element
    /// only.
    /// </summary>
    private static string WorldTypeToOTFieldAccessValueForID(string aWorldType, string aFieldName, bool aArray)
    {
        switch (aWorldType)
        {
            case "double":
            case "single":
                return aArray ? $"ruby->rb_num2dbl(ruby->rb_ary_entry({aFieldName}Arr, 0))" : $"ruby->rb_num2dbl({aFieldName})";
            case "uint64":
            case "uint32":
                return aArray ? $"ruby->rb_num2ulong(ruby->rb_ary_entry({aFieldName}Arr, 0))" : $"ruby->rb_num2ulong({aFieldName})";
            case "string":
                return aArray ? $"ruby->#UNSUPPORTED#({aFieldName}Arr)" : $"ruby->#UNSUPPORTED#({aFieldName})";
        }
        
        // Signed integers and any unlisted type use rb_num2long, reading either element 0 of the
        // array or the scalar.
        return aArray ? $"ruby->rb_num2long(ruby->rb_ary_entry({aFieldName}Arr, 0))" : $"ruby->rb_num2long({aFieldName})";
    } // WorldTypeToOTFieldAccessValueForID
    
    /// <summary>
    /// Picks the bb_key_ suffix for a field. Floating types widen to double, unsigned types to
    /// uint64, and geometry goes out as bytes, while bool and all other types go out as int64. It
    /// must stay in step with the accessor chosen for the same type.
    /// </summary>
    private static string WorldTypeToByteBufferType(string aWorldType)
    {
        switch (aWorldType)
        {
            case "double":
            case "single":
                return "double";
            case "uint64":
            case "uint32":
                return "uint64";
            case "string":
                return "string";
            case "complex:geometry":
                return "bytes";
        }
        
        return "int64";
    } // WorldTypeToByteBufferType
} // CodeGeneratorCppOmniTrans
