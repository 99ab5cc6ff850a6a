using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace SELLEVEX
{
    /// <summary>
    /// Entry to the code generators: the languages, the complex field types and the generation of
    /// code for a collection's schema read from the hub.
    /// </summary>
    public static class CodeGenerator
    {
        private const string COMPLEX_PREFIX = "complex:";

        /// <summary>
        /// The complex field types (FieldTypeStatic of the TWDComplexValue classes, lower case) to
        /// the name of their class.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> fComplexClasses = new Lazy<Dictionary<string, string>>(FindComplexClasses);

        /// <summary>Fills aComplexTypeNames with the complex field types as schema types ("complex:" + type).</summary>
        public static void Init(ICollection<string> aComplexTypeNames)
        {
            foreach (var lFieldType in fComplexClasses.Value.Keys.OrderBy(lName => lName))
            {
                if (!aComplexTypeNames.Contains(COMPLEX_PREFIX + lFieldType))
                    aComplexTypeNames.Add(COMPLEX_PREFIX + lFieldType);
            }
        }

        /// <summary>Adds the languages: C#, C++, OmniTrans, Delphi and Python.</summary>
        public static void AddOutputLanguages(ICollection<OutputLanguage> aOutputLanguages)
        {
            aOutputLanguages.Add(CodeGeneratorCSharp.OutputLanguage());
            aOutputLanguages.Add(CodeGeneratorCpp.OutputLanguage());
            aOutputLanguages.Add(CodeGeneratorCppOmniTrans.OutputLanguage());
            aOutputLanguages.Add(CodeGeneratorDelphi.OutputLanguage());
            aOutputLanguages.Add(CodeGeneratorPython.OutputLanguage());
        }

        /// <summary>
        /// Reads the schema of aCollectionName from the hub and writes its code in the language
        /// whose Value (or Name) is aOutputLanguage. False, with a line in aLog, when the language
        /// is unknown or the schema cannot be read.
        /// </summary>
        public static bool GenerateCode(TConnection aConnection, string aCollectionName, string aOutputLanguage, string aOutputFolder,
            Dictionary<string, int> aFieldSelection, ListView? aLog, string aOutputFileName)
        {
            List<OutputLanguage> lLanguages = new List<OutputLanguage>();
            AddOutputLanguages(lLanguages);
            OutputLanguage? lLanguage = lLanguages.FirstOrDefault(lEntry => lEntry.Value.Equals(aOutputLanguage, StringComparison.OrdinalIgnoreCase))
                ?? lLanguages.FirstOrDefault(lEntry => lEntry.Name.Equals(aOutputLanguage, StringComparison.OrdinalIgnoreCase));
            if (lLanguage?.Generator == null)
            {
                aLog?.Items.Add("unknown output language '" + aOutputLanguage + "'");
                return false;
            }
            Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>();
            if (!IMB5ProtocolWorld.SchemaRead(aConnection, aCollectionName, lSchema))
            {
                aLog?.Items.Add("could not read the schema of '" + aCollectionName + "'");
                return false;
            }
            return lLanguage.Generator(aOutputFolder, lSchema, aCollectionName, aFieldSelection, aLog, aOutputFileName);
        }

        /// <summary>
        /// The class name of field type aWorldType (with or without "complex:") after
        /// aClassPrefix; aComplex tells whether it is a complex type. A type that is not complex
        /// is given back as it is.
        /// </summary>
        public static string FieldTypeToClassName(string aWorldType, out bool aComplex, string aClassPrefix = "")
        {
            string lFieldType = aWorldType.StartsWith(COMPLEX_PREFIX, StringComparison.OrdinalIgnoreCase) ? aWorldType.Substring(COMPLEX_PREFIX.Length) : aWorldType;
            aComplex = fComplexClasses.Value.TryGetValue(lFieldType.ToLowerInvariant(), out string? lClassName);
            return aComplex ? aClassPrefix + lClassName : aWorldType;
        }

        /// <summary>
        /// The TWDComplexValue classes of the core that declare a static FieldTypeStatic (a
        /// constant, field or property), by that field type.
        /// </summary>
        private static Dictionary<string, string> FindComplexClasses()
        {
            Dictionary<string, string> lResult = new Dictionary<string, string>();
            foreach (var lType in typeof(TWDComplexValue).Assembly.GetTypes().Where(lType => lType.IsSubclassOf(typeof(TWDComplexValue))))
            {
                object? lValue = lType.GetField("FieldTypeStatic", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)?.GetValue(null)
                    ?? lType.GetProperty("FieldTypeStatic", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)?.GetValue(null);
                if (lValue is string lFieldType && lFieldType != "")
                    lResult[lFieldType.ToLowerInvariant()] = lType.Name;
            }
            return lResult;
        }
    }
}
