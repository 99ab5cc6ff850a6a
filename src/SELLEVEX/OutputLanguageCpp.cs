using System;
using System.IO;
using System.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// C++ headers: a file with the extension matches unless its name, without the extension,
    /// ends in ".ot" (those are OmniTrans files, "links.ot.h").
    /// </summary>
    public class OutputLanguageCpp : OutputLanguage
    {
        public override bool Matches(string aFileName)
        {
            if (!base.Matches(aFileName))
                return false;
            var lParts = Path.GetFileNameWithoutExtension(aFileName).Split('.');
            return !(lParts.Length >= 2 && lParts.Last().Equals("ot", StringComparison.OrdinalIgnoreCase));
        }
    }
}
