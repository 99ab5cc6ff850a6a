using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace SELLEVEX
{
    /// <summary>
    /// A language the code generator writes: its names, its file extensions, the generator and the
    /// reader of the fields an earlier generated file kept.
    /// </summary>
    public class OutputLanguage
    {
        /// <summary>The name shown, e.g. "C#".</summary>
        public string Name { get; set; } = "";
        /// <summary>The value that selects the language, e.g. "Csharp"; also its text in lists.</summary>
        public string Value { get; set; } = "";
        /// <summary>The file extensions of the language, separated by '|', e.g. ".h|.hpp".</summary>
        public string ExtensionList { get; set; } = "";
        /// <summary>Reads a generated file: field name to selection (0 left out).</summary>
        public Func<string, Dictionary<string, int>>? ParseFields { get; set; }
        /// <summary>
        /// Writes the code: output folder, schema, collection, field selection, log (may be null) and
        /// output file name without extension; true when written.
        /// </summary>
        public Func<string, Dictionary<string, TWDSchemaEntry>, string, Dictionary<string, int>, ListView?, string, bool>? Generator { get; set; }

        /// <summary>Whether aFileName ends in one of the language's extensions (any case).</summary>
        public virtual bool Matches(string aFileName)
        {
            return ExtensionList.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(lExtension => aFileName.EndsWith(lExtension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The output file name a generated file was written under: its name without extension.</summary>
        public virtual string GenerateOutputFileNameFromFileName(string aFileName)
        {
            return Path.GetFileNameWithoutExtension(aFileName);
        }

        /// <summary>The schema a generated file was written for: its name up to the first '.'.</summary>
        public virtual string SchemaNameFromFileName(string aFileName)
        {
            return Path.GetFileNameWithoutExtension(aFileName).Split('.')[0];
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
