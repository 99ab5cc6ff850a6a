/*
 * Generates a Delphi unit for one collection from a schema and reads such a unit back into a field
 * selection. The unit declares a class with one field per selected entry, a class var key per
 * field, Clear, Create/Destroy, and a class function Register. Register registers each field with
 * an anonymous procedure that stores or decodes incoming values. Removed entries are listed in a
 * header comment. ParseFields reads that header plus the field lines between the first and second
 * "public" lines of the class, so the section order GenerateCode writes is what makes the round
 * trip work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace SELLEVEX
{
    public class CodeGeneratorDelphi : CodeGeneratorBase
    {
        public static OutputLanguage OutputLanguage()
        {
            // The extension list is pipe-separated with two entries, though GenerateCode itself
            // always writes a .pas file.
            return new OutputLanguage { Name = "Delphi", Value = "Delphi", ExtensionList = ".inc|.pas", ParseFields = ParseFields, Generator = GenerateCode };
        }

        public static bool GenerateCode(string aGenerateOutputFolder, Dictionary<string, TWDSchemaEntry> aSchema, string aCollectionID, Dictionary<string, Int32> aFieldSelection, ListView? aGenerateOutputLog, string aGenerateOutputFileName)
        {
            string lFileName = aGenerateOutputFileName + ".pas";
            string lCollectionType = "TWD" + aCollectionID;
            string lCollectionTypeWD = "TWDCollection<" + lCollectionType + ">";

            string relOutputPathFile = aGenerateOutputFolder;
            Directory.CreateDirectory(relOutputPathFile);

            using (StreamWriter sw = new StreamWriter(Path.Combine(relOutputPathFile, lFileName)))
            {
                // output generation settings

                WriteGenerationInfo(sw, "//");

                // output disabled fields

                sw.WriteLine();
                // Removed entries are written as "// >> key: removed" before the unit line, which
                // is where ParseFields (state 0) looks for them.
                foreach (var kvp in aSchema)
                {
                    if (GetFieldName(kvp.Key, aFieldSelection).Length == 0)
                        sw.WriteLine("// >> " + kvp.Key + ": removed");
                }

                // output code

                sw.WriteLine();

                sw.WriteLine("unit " + aCollectionID + ";");
                sw.WriteLine();

                sw.WriteLine("interface");
                sw.WriteLine();

                sw.WriteLine("uses");
                sw.WriteLine("  bytebuffers,");
                sw.WriteLine("  imb5ProtocolWorld,");
                sw.WriteLine("  w5base,");
                sw.WriteLine("  w5collection,");
                sw.WriteLine("  w5geometry,");
                sw.WriteLine("  w5palette,");
                sw.WriteLine("  System.Generics.Collections,");
                sw.WriteLine("  System.SysUtils;");

                sw.WriteLine();

                sw.WriteLine("type");
                // The class has three public sections in a fixed order: fields, then class var
                // keys, then methods. ParseFields relies on the first two "public" lines bounding
                // the fields.
                sw.WriteLine("  " + lCollectionType + " = class");
                sw.WriteLine("  constructor Create();");
                sw.WriteLine("  destructor Destroy(); override;");
                sw.WriteLine("  public");
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldType = WorldTypeToDelphiType(kvp.Value.type, out var lComplex, out var lConstPrefix);
                    // Each selected field becomes "Name: Type;"; for example, a "double" entry
                    // named Speed gives "Speed: Double;". ParseFields later splits this line at
                    // the colon.
                    sw.WriteLine("    " + lFieldName + ": " + lFieldType + ";");
                }

                sw.WriteLine("  public");
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    // Class vars are shared by all instances and are assigned once in Register
                    // from each register_field result.
                    sw.WriteLine("    class var key" + lFieldName + ": UInt32;");
                }

                sw.WriteLine("  public");
                sw.WriteLine("    procedure Clear();");
                // The default collection name appears only in this interface declaration; the
                // implementation header written later repeats the signature without it.
                sw.WriteLine("    class function Register(aBin: TWDBin; const aCollectionName: string = '" + aCollectionID + "'): " + lCollectionTypeWD + ";");
                sw.WriteLine("  end;");

                sw.WriteLine();

                sw.WriteLine("implementation");

                sw.WriteLine();

                sw.WriteLine("{ " + lCollectionType + " }");

                sw.WriteLine();

                sw.WriteLine("constructor " + lCollectionType + ".Create();");
                sw.WriteLine("begin");
                sw.WriteLine("  inherited;");
                // The constructor gives each selected field its default from DefaultValueDelphi:
                // for example Double.NaN for "double", 0 for integers, and nil for complex types.
                // Complex objects are therefore created only when the first value arrives in the
                // registration callback.
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    string lFieldValue = DefaultValueDelphi(kvp.Value.type, out var lComplex);
                    if (lFieldName.Length <= 0) continue;
                    sw.WriteLine("  " + lFieldName + " := " + lFieldValue + ";");
                }
                sw.WriteLine("end;");

                sw.WriteLine();

                sw.WriteLine("destructor " + lCollectionType + ".Destroy();");
                sw.WriteLine("begin");
                // Only fields that WorldTypeToDelphiType marks complex own an object, so only
                // those are freed before inherited runs.
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldType = WorldTypeToDelphiType(kvp.Value.type, out var lComplex, out var lConstPrefix);
                    if (lComplex)
                        sw.WriteLine("  FreeAndNil(" + lFieldName + ");");
                }
                sw.WriteLine("  inherited;");
                sw.WriteLine("end;");

                sw.WriteLine();

                sw.WriteLine("procedure " + lCollectionType + ".Clear();");
                sw.WriteLine("begin");
                // Clear decides complexity through DefaultValueDelphi, so every type outside its
                // fixed list is freed and set to nil, while listed types are reset to their
                // constructor defaults.
                foreach (var kvp in aSchema)
                {
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldValue = DefaultValueDelphi(kvp.Value.type, out var lComplex);
                    if (lComplex)
                        sw.WriteLine("  FreeAndNil(" + lFieldName + ");");
                    else
                        sw.WriteLine("  " + lFieldName + " := " + lFieldValue + ";");
                }
                sw.WriteLine("end;");

                sw.WriteLine();

                // connect callbacks

                sw.WriteLine("class function " + lCollectionType + ".Register(aBin: TWDBin; const aCollectionName: string): " + lCollectionTypeWD + ";");
                sw.WriteLine("begin");
                sw.WriteLine("  Result := aBin.getCollection<" + lCollectionType + ">(aCollectionName);");
                sw.WriteLine("  // register fields");
                foreach (var kvp in aSchema)
                {
                    // connect fields
                    string lFieldName = GetFieldName(kvp.Key, aFieldSelection);
                    if (lFieldName.Length <= 0) continue;
                    string lFieldType = WorldTypeToDelphiType(kvp.Value.type, out var lComplex, out var lConstPrefix);
                    if (lComplex)
                    {
                        // The complex callback creates the field object if it is not yet Assigned,
                        // then decodes aValue starting at cursor 0 up to its length. Options and
                        // the world type are passed as the last two arguments.
                        sw.WriteLine("  " + lCollectionType + ".key" + lFieldName + " := Result.register_field('" + kvp.Key + "', procedure(const aID: TWDID; aObject: " + lCollectionType + "; aKey: UInt32; aTimeStamp: TWDTimeStamp; const aValue: TByteBuffer) var cursor: integer; begin cursor := 0; if not Assigned(aObject." + lFieldName + ") then aObject." + lFieldName + " := " + lFieldType + ".Create(); aObject." + lFieldName + ".decode(aValue, cursor, length(aValue)); end, '" + kvp.Value.options + "', '" + kvp.Value.type + "');");
                    }
                    else
                    {
                        // simple field definitions
                        if (lConstPrefix)
                            sw.WriteLine("  " + lCollectionType + ".key" + lFieldName + " := Result.register_field('" + kvp.Key + "', procedure(const aID: TWDID; aObject: " + lCollectionType + "; aKey: UInt32; aTimeStamp: TWDTimeStamp; const aValue: " + lFieldType + ") begin aObject." + lFieldName + " := aValue; end, '" + kvp.Value.options + "');");
                        else
                            sw.WriteLine("  " + lCollectionType + ".key" + lFieldName + " := Result.register_field('" + kvp.Key + "', procedure(const aID: TWDID; aObject: " + lCollectionType + "; aKey: UInt32; aTimeStamp: TWDTimeStamp; aValue: " + lFieldType + ") begin aObject." + lFieldName + " := aValue; end, '" + kvp.Value.options + "');");
                    }
                }

                sw.WriteLine();

                // connect callbacks

                sw.WriteLine("  { put in calling code");
                sw.WriteLine("  Result.onObjectCommit :=");
                sw.WriteLine("    procedure(aCollection: " + lCollectionTypeWD + "; const aID: TWDID; aObject: " + lCollectionType + ")");
                sw.WriteLine("    begin");
                sw.WriteLine("    end;");
                sw.WriteLine("  Result.onNoObject :=");
                sw.WriteLine("    procedure(aCollection: " + lCollectionTypeWD  + "; const aID: TWDID)");
                sw.WriteLine("    begin");
                sw.WriteLine("    end;");
                sw.WriteLine("  Result.Inquire();");
                sw.WriteLine("  }");
                sw.WriteLine("end;");

                sw.WriteLine();

                // "end." closes the unit; Delphi ignores anything written after it.
                sw.WriteLine("end.");
            }

            aGenerateOutputLog?.Items.Add("generated '" + lFileName + "'");
            return true;
        }

        private static string WorldTypeToDelphiType(string aWorldType, out bool aComplex, out bool aConstPrefix)
        {
            aComplex = false;
            aConstPrefix = false;
            // Mirrors the C# mapping with Delphi names: "string" also sets aConstPrefix and
            // geometry sets aComplex. Unknown types defer to CodeGenerator.FieldTypeToClassName,
            // which sets aComplex itself.
            return aWorldType switch
            {
                "double" => "Double",
                "single" => "Single",
                "int64" => "Int64",
                "int32" => "Int32",
                "uint64" => "UInt64",
                "uint32" => "UInt32",
                "string" => (aConstPrefix = true, "string").Item2, 
                "bool" => "Boolean",
                "guid" => "TGUID",
                "bytes" => "TBytes",
                "complex:geometry" or "geometry" => (aComplex = true, "TWDGeometry").Item2,
                _ => CodeGenerator.FieldTypeToClassName(aWorldType, out aComplex)
            };
        }

        /// <summary>
        /// Floats start as NaN, integers as 0, strings as empty, guids as TGUID.Empty() and bytes
        /// as nil. Every other type, including geometry, is treated as an object and starts as nil.
        /// </summary>
        private static string DefaultValueDelphi(string aWorldType, out bool aComplex)
        {
            aComplex = false;
            // The default arm sets aComplex through the tuple while returning "nil", which tells
            // Clear to free the field rather than assign it.
            return aWorldType switch
            {
                "double" => "Double.NaN", "single" => "Single.NaN", "int64" or "int32" or "uint64" or "uint32" => "0", "string" => "''", "bool" => "false", "guid" => "TGUID.Empty()", "bytes" => "nil",
                _ => (aComplex = true, "nil").Item2
            };
        }

        /// <summary>
        /// Names in the "// &gt;&gt; " header map to 0. In the field section, "Speed: Double;"
        /// gives Speed = 1 and "// Speed: Double;" gives Speed = 0 after the leading "//" is
        /// stripped. lState goes from header (0) to class (1) on the unit line, and to fields (2)
        /// on the first "public".
        /// </summary>
        public static Dictionary<string, Int32> ParseFields(string aFileName)
        {
            var lResult = new Dictionary<string, Int32>();

            int lState = 0; // 0: look for settings; 1: looking for class; 2: within class
            foreach (string lLine in File.ReadAllLines(aFileName))
            {
                // The unit line ends the header, so "// >> " lines after it are no longer read as
                // removed fields.
                if (lLine.Trim().ToLower().StartsWith("unit ", StringComparison.OrdinalIgnoreCase))
                {
                    lState = 1;
                    continue;
                }
                if ((lState == 1) && (lLine.Trim().Equals("public", StringComparison.OrdinalIgnoreCase)))
                {
                    lState = 2;
                    continue;
                }
                // The second "public" opens the key section; breaking here keeps the "class var
                // key..." lines out of the result.
                if ((lState == 2) && (lLine.Trim().Equals("public", StringComparison.OrdinalIgnoreCase)))
                    break;
                if (lState == 0)
                {
                    if (lLine.StartsWith("// >> "))
                    {
                        string[] lDisabledField = lLine.Substring("// >> ".Length).Split(':');
                        lResult[lDisabledField[0].Trim()] = 0;
                    }
                }
                if (lState == 2)
                {
                    string[] lField = lLine.Trim().Split(':');
                    // Lines without a colon, such as blank lines, carry no field and are skipped.
                    if (lField.Length < 2) 
                        continue;

                    string lFieldName = lField[0].Trim();
                    if (lFieldName.StartsWith("//"))
                        lFieldName = lFieldName[2..].Trim();

                    lResult[lFieldName] = lLine.Trim().StartsWith("//") ? 0 : 1;
                }
            }

            return lResult;
        }
    }
}
