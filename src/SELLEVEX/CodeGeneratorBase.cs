using System;
using System.Collections.Generic;
using System.IO;

namespace SELLEVEX
{
    /// <summary>
    /// What the code generators share: the header lines of a generated file and the choice of the
    /// fields to write.
    /// </summary>
    public class CodeGeneratorBase
    {
        /// <summary>
        /// Writes the header of a generated file, each line after aCommentPrefix: that the file is
        /// generated and by which version. The lines hold none of the markers the ParseFields
        /// methods look for.
        /// </summary>
        protected static void WriteGenerationInfo(StreamWriter aStreamWriter, string aCommentPrefix)
        {
            aStreamWriter.WriteLine(aCommentPrefix + " generated code: changes by hand are lost when it is generated again");
            aStreamWriter.WriteLine(aCommentPrefix + " generator version " + V.VERSION + ", generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// The name to write for schema field aName, or "" when aFieldSelection leaves it out (a
        /// value of 0 or less). A field the selection does not name is written.
        /// </summary>
        protected static string GetFieldName(string aName, Dictionary<string, int>? aFieldSelection)
        {
            if (aFieldSelection != null && aFieldSelection.TryGetValue(aName, out int lSelection) && lSelection <= 0)
                return "";
            return aName;
        }
    }
}
