/*
 * Generates a C++ header holding one Ruby-callable function that uploads arrays of Ruby values
 * into a world collection, and reads the field selection back from that header. The selection maps
 * each field name to an integer mode. GenerateCode walks the fields in ascending mode order to
 * write, in turn, parameters, type checks, attribute registration, optional truncation and a
 * per-object buffer loop. Mode ranges decide whether a field arrives as an array or a scalar,
 * whether it is registered and whether it names the truncation field. A pseudo-field, baseBin,
 * selects the base collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ListView = System.Windows.Controls.ListView;

namespace SELLEVEX
{
    public class OutputLanguageCppOmniTrans : OutputLanguage
    {
        /// <summary>
        /// Narrows the base match to names whose second-to-last extension is "ot". For "roads.ot.h"
        /// the name without extension is "roads.ot", which splits into ["roads","ot"] and matches;
        /// "roads.h" gives one part and fails.
        /// </summary>
        public override bool Matches(string aFileName)
        {
            if (base.Matches(aFileName))
            {
                var extParts = IOPath.GetFileNameWithoutExtension(aFileName).Split(".");
                if (extParts.Length >= 2 && extParts.Last().Equals("ot", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public override string GenerateOutputFileNameFromFileName(string aFileName)
        {
            // Strips two extensions, so "roads.ot.h" yields "roads", the base name that
            // GenerateCode extends again with ".ot.h".
            return IOPath.GetFileNameWithoutExtension(IOPath.GetFileNameWithoutExtension(aFileName));
        }
    }

    public class CodeGeneratorCppOmniTrans : CodeGeneratorBase
    {
        public static OutputLanguage OutputLanguage()
        {
            return new OutputLanguageCppOmniTrans()
            {
                Name = "OmniTrans",
                Value = "OT",
                ExtensionList = ".h|.hpp",
                ParseFields = ParseFields,
                Generator = GenerateCode
            };
        }

        public static bool GenerateCode(string aGenerateOutputFolder, Dictionary<string, TWDSchemaEntry> aSchema, string aCollectionID, Dictionary<string, int> aFieldSelection, ListView? aGenerateOutputLog, string aGenerateOutputFileName)
        { 
            // The ".ot" infix is what OutputLanguageCppOmniTrans.Matches looks for when this
            // header is offered for parsing.
            var lOutputName = aGenerateOutputFileName + ".ot.h";
            var lGenerateOutputFolder = aGenerateOutputFolder;
            Directory.CreateDirectory(lGenerateOutputFolder);
            using (var lStreamWriter = new StreamWriter(IOPath.Combine(lGenerateOutputFolder, lOutputName)))
            {
                WriteGenerationInfo(lStreamWriter, "//");

                lStreamWriter.WriteLine();
                // Ordering by mode puts the lowest-mode field first; if it is in the schema it
                // becomes firstArrayName, which supplies object IDs and the entry count. The query
                // is deferred, so each later foreach evaluates it again in the same order.
                var lOrderedFields = aFieldSelection.OrderBy(p => p.Value).Select(p => p.Key);
                foreach (var lName in lOrderedFields)
                    lStreamWriter.WriteLine($"// >> {lName}: {aFieldSelection[lName]}");
                lStreamWriter.WriteLine();

                lStreamWriter.WriteLine("#pragma once");
                lStreamWriter.WriteLine();
                lStreamWriter.WriteLine("#include \"../plugin/RubyIMBPlugin.h\"");
                lStreamWriter.WriteLine();
                // The function name comes from the output base name with dots replaced, so
                // "road.links" gives OtRubyIMBSend_road_links. Each selected field then adds one
                // VALUE parameter.
                lStreamWriter.WriteLine("static VALUE OtRubyIMBSend_" + aGenerateOutputFileName.Replace(".", "_") + "(VALUE self");
                // lDimensionID stays the literal "0" unless DIMENSION_ID is selected and present
                // in the schema. Later steps test for that literal to choose between the plain and
                // the dimension-aware emitted code.
                var lDimensionID = "0";
                var lBaseBin = false;
                foreach (var lName in lOrderedFields)
                {
                    var lMode = aFieldSelection[lName];
                    if (!lName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                    {
                        if (lMode > 0)
                        {
                            // Modes 1–999 take a Ruby array named with an Arr suffix, and modes of
                            // 1000 and above take a single value; mode 0 or below adds no
                            // parameter.
                            if (lMode < 1000)
                                lStreamWriter.WriteLine("    , VALUE " + lName + "Arr");
                            else
                                lStreamWriter.WriteLine("    , VALUE " + lName);
                            // Example: DIMENSION_ID of type int32 with mode 1000 gives
                            // "ruby->rb_num2long(DIMENSION_ID)". With an array mode, the first
                            // array element is converted instead, so one dimension applies to the
                            // whole upload.
                            if (aSchema.TryGetValue(lName, out var lAttributeSchema) && lName.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
                                lDimensionID = WorldTypeToOTFieldAccessValueForID(lAttributeSchema.type, lMode < 1000 ? "ruby->rb_ary_entry(" + lName + "Arr, 0)" : lName, false);
                        }
                    }
                    else
                        lBaseBin = lMode > 0;
                }
                lStreamWriter.WriteLine(")");
                lStreamWriter.WriteLine("{");
                lStreamWriter.WriteLine("    STANDARD_RUBYMETHOD_BEGIN");
                lStreamWriter.WriteLine();

                string? firstArrayName = null;
                foreach (var lName in lOrderedFields)
                {
                    var lMode = aFieldSelection[lName];
                    // Only selected schema fields are type-checked. Arrays must be T_ARRAY and
                    // integer-like scalars T_FIXNUM, while double and single scalars are not
                    // checked.
                    if (!lName.Equals("baseBin", StringComparison.OrdinalIgnoreCase) && lMode > 0 && aSchema.ContainsKey(lName))
                    {
                        if (firstArrayName == null)
                            firstArrayName = lName;
                        if (lMode < 1000)
                            lStreamWriter.WriteLine("    ruby->rb_check_type(" + lName + "Arr, ruby->T_ARRAY());");
                        else if (aSchema[lName].type != "double" && aSchema[lName].type != "single")
                            lStreamWriter.WriteLine("    ruby->rb_check_type(" + lName + ", ruby->T_FIXNUM());");
                    }
                }
                if (firstArrayName == null)
                    firstArrayName = "## no fields found ##";
                lStreamWriter.WriteLine();

                // The entry count comes from the first field's array, and every other array is
                // read with the same indices.
                lStreamWriter.WriteLine("    int num_entries = ruby->ArrayLen(" + firstArrayName + "Arr);");
                if (lDimensionID == "0")
                    lStreamWriter.WriteLine("    ruby_imb->write(\"starting upload of \" + std::to_string(num_entries) + \" objects to " + aCollectionID + "\\n\");");
                else
                    lStreamWriter.WriteLine($"    ruby_imb->write(\"starting upload of \" + std::to_string(num_entries) + \" objects to {aCollectionID} on dimension \" + std::to_string({lDimensionID}) + \"\\n\");");
                lStreamWriter.WriteLine();

                lStreamWriter.WriteLine($"    auto collection = ruby_imb->create_collection{(lBaseBin ? "_base" : "")}(\"{aCollectionID}\");");
                lStreamWriter.WriteLine();
                var lTruncateWithField = "";
                foreach (var lName in lOrderedFields)
                {
                    var lMode = aFieldSelection[lName];
                    if (!lName.Equals("baseBin", StringComparison.OrdinalIgnoreCase))
                    {
                        // Modes 1 to 9999 register an attribute key with its wire type and schema
                        // type. Mode 10001 registers nothing and instead names the scalar
                        // parameter passed to the truncation call. A field missing from the schema
                        // gets a marker comment in place of a key.
                        if (0 < lMode && lMode < 10000)
                        {
                            if (aSchema.TryGetValue(lName, out var lAttributeSchema))
                                lStreamWriter.WriteLine($"    auto key{lName} = collection->registerAttributeName(\"{lName}\", {WorldTypeToCppWireType(lAttributeSchema.type)}, \"{lAttributeSchema.type}\");");
                            else
                                lStreamWriter.WriteLine("    // ## " + lName + " NOT found in schema");
                        }
                        else if (lMode == 10001)
                            lTruncateWithField = lName;
                    }
                }

                lStreamWriter.WriteLine();
                if (lTruncateWithField.Length > 0)
                {
                    if (lDimensionID == "0")
                        lStreamWriter.WriteLine("    ruby_imb->test_truncate_collection(collection, " + lTruncateWithField + ");");
                    else
                        lStreamWriter.WriteLine($"    ruby_imb->test_truncate_collection_on_dimension_id(collection, {lTruncateWithField}, {lDimensionID});");
                    lStreamWriter.WriteLine();
                }
                
                // The loop header is written once, at the first selected field, and the object ID
                // comes from element i of that field's array. With a dimension, the object GUID
                // combines the object and dimension IDs, and both are also written as int64
                // attributes; without one, only the object ID is combined.
                var lCreateNewBuffer = true;
                foreach (var lName in lOrderedFields)
                {
                    var lMode = aFieldSelection[lName];
                    if (!lName.Equals("baseBin", StringComparison.OrdinalIgnoreCase) && lMode > 0)
                    {
                        if (lCreateNewBuffer)
                        {
                            lStreamWriter.WriteLine("    IMB::TByteBuffers buffer;");
                            lStreamWriter.WriteLine("    for (int i = 0; i < num_entries; ++i)");
                            lStreamWriter.WriteLine("    {");
                            lStreamWriter.WriteLine("        auto object_id = ruby->AsLong(ruby->rb_ary_entry(" + lName + "Arr, i));");
                            if (lDimensionID != "0")
                            {
                                lStreamWriter.WriteLine("        auto dimension_id = " + lDimensionID + ";");
                                lStreamWriter.WriteLine("        auto id = IMB::worldIDAndDimension(object_id, dimension_id);");
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_guid(IMB::keyObjectID, id);");
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(key" + firstArrayName + ", object_id);");
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(keyDIMENSION_ID, dimension_id);");
                            }
                            else
                            {
                                lStreamWriter.WriteLine("        auto id = IMB::worldIDAndDimension(object_id);");
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_guid(IMB::keyObjectID, id);");
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_int64(key" + firstArrayName + ", object_id);");
                            }
                            lCreateNewBuffer = false;
                        }
                        // The ID field and DIMENSION_ID are already in the buffer, so they are
                        // skipped here. Array modes read element i, and scalar modes 1000–1999
                        // repeat the same value for every object; higher modes add nothing to the
                        // buffer.
                        if (aSchema.TryGetValue(lName, out var lAttributeSchema) && !lName.Equals(firstArrayName, StringComparison.OrdinalIgnoreCase) && !lName.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            if (lMode < 1000)
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_" + WorldTypeToByteBufferType(lAttributeSchema.type) + "(key" + lName + ", " + WorldTypeToOTFieldAccessArray(lAttributeSchema.type, lName) + ");");
                            else if (lMode < 2000)
                                lStreamWriter.WriteLine("        buffer += IMB::TByteBuffer::bb_key_" + WorldTypeToByteBufferType(lAttributeSchema.type) + "(key" + lName + ", " + WorldTypeToOTFieldAccessValue(lAttributeSchema.type, lName) + ");");
                        }
                    }
                }
                // Inside the loop, the buffer is committed with imbMaxCollectionStreamSize as a
                // size argument, and a second commit without that argument follows the loop.
                if (!lCreateNewBuffer)
                {
                    lStreamWriter.WriteLine("        ruby_imb->commit_collection(buffer, collection, imbMaxCollectionStreamSize);");
                    lStreamWriter.WriteLine("    }");
                }
                lStreamWriter.WriteLine("    ruby_imb->commit_collection(buffer, collection);");
                lStreamWriter.WriteLine("    ruby_imb->write(\"finished upload to " + aCollectionID + "\\n\");");
                lStreamWriter.WriteLine("    return 1;");
                lStreamWriter.WriteLine("    STANDARD_RUBYMETHOD_END");
                lStreamWriter.WriteLine("}");
                lStreamWriter.WriteLine();
            }
            aGenerateOutputLog?.Items.Add("generated '" + lOutputName + "'");
            return true;

        }
        /// <summary>
        /// Doubles are sent as 64-bit, singles as 32-bit, and integer types and bool as varints.
        /// Strings, GUIDs, bytes and complex types fall to length-delimited.
        /// </summary>
        private static string WorldTypeToCppWireType(string aWorldType)
        {
            switch (aWorldType)
            {
                case "double": return "wt64Bit";
                case "single": return "wt32Bit";
                case "uint64": case "uint32": case "int64": case "int32": case "bool": return "wtVarInt";
                default: return "wtLengthDelimited";
            }
        }

        /// <summary>
        /// Builds a C++ expression reading element i of the field's array. Floats are read as
        /// doubles, unsigned types as unsigned and strings as strings; geometry is parsed from WKT
        /// text and encoded, and anything else is read as a long.
        /// </summary>
        private static string WorldTypeToOTFieldAccessArray(string aWorldType, string aFieldName)
        {
            switch (aWorldType)
            {
                case "double":
                case "single":
                    return "ruby->AsDouble(ruby->rb_ary_entry(" + aFieldName + "Arr, i))";
                case "uint64":
                case "uint32":
                    return "ruby->AsUnsigned(ruby->rb_ary_entry(" + aFieldName + "Arr, i))";
                case "string":
                    return "ruby->AsString(ruby->rb_ary_entry(" + aFieldName + "Arr, i))";
                case "complex:geometry":
                    return "ruby_imb->wkt2geometry(ruby->AsString(ruby->rb_ary_entry(" + aFieldName + "Arr, i)))->encode()";
                default:
                    return "ruby->AsLong(ruby->rb_ary_entry(" + aFieldName + "Arr, i))";
            }
        }

        /// <summary>
        /// This is the scalar counterpart for modes 1000–1999; it converts the VALUE parameter
        /// directly with the matching rb_num2 call.
        /// </summary>
        private static string WorldTypeToOTFieldAccessValue(string aWorldType, string aFieldName)
        {
            switch (aWorldType)
            {
                case "double":
                case "single":
                    return "ruby->rb_num2dbl(" + aFieldName + ")";
                case "uint64":
                case "uint32":
                    return "ruby->rb_num2ulong(" + aFieldName + ")";
                case "string":
                    return "ruby->#UNSUPPORTED#(" + aFieldName + ")";
                default:
                    return "ruby->rb_num2long(" + aFieldName + ")";
            }
        }

        /// <summary>
        /// Uses the same conversions as WorldTypeToOTFieldAccessValue, with an optional Arr suffix
        /// on the name; it builds the DIMENSION_ID expression.
        /// </summary>
        private static string WorldTypeToOTFieldAccessValueForID(string aWorldType, string aFieldName, bool aArray)
        {
            var lSuffix = aArray ? "Arr" : "";
            switch (aWorldType)
            {
                case "double":
                case "single":
                    return "ruby->rb_num2dbl(" + aFieldName + lSuffix + ")";
                case "uint64":
                case "uint32":
                    return "ruby->rb_num2ulong(" + aFieldName + lSuffix + ")";
                case "string":
                    return "ruby->#UNSUPPORTED#(" + aFieldName + lSuffix + ")";
                default:
                    return "ruby->rb_num2long(" + aFieldName + lSuffix + ")";
            }
        }

        /// <summary>
        /// Picks the bb_key_ writer suffix. Single widens to double, uint32 to uint64, geometry
        /// goes as bytes, and every other type, bool and int32 included, goes as int64.
        /// </summary>
        private static string WorldTypeToByteBufferType(string aWorldType)
        {
            switch (aWorldType)
            {
                case "double":
                case "single": return "double";
                case "uint64":
                case "uint32": return "uint64";
                case "string": return "string";
                case "complex:geometry": return "bytes";
                default: return "int64";
            }
        }

        public static Dictionary<string, int> ParseFields(string aFileName)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            var lLines = File.ReadAllLines(aFileName);
            foreach (var lLine in lLines)
            {
                if (lLine.Trim().Equals("#pragma once", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                else if (lLine.StartsWith("// >> "))
                {
                    var lParts = lLine.Substring("// >> ".Length).Split(':');
                    var id = lParts[0].Trim();
                    int mode = 0;
                    if ((lParts.Length > 1) && (!int.TryParse(lParts[1].Trim(), out mode)))
                        mode = 0;
                    result[id] = mode;
                }
            }
            return result;
        }
    }
}
