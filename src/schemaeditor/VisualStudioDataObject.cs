using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace schemaeditor
{
    /// <summary>
    /// The files of the project items dragged from Visual Studio's solution explorer (formats
    /// CF_VSSTGPROJECTITEMS and CF_VSREFPROJECTITEMS): a DROPFILES header, then one
    /// "{project guid}|project file|item file" text per item, each ended by a null character.
    /// </summary>
    public class VisualStudioDataObject
    {
        private static readonly string[] fFormats = { "CF_VSSTGPROJECTITEMS", "CF_VSREFPROJECTITEMS" };

        /// <summary>
        /// A dragged item: the path of its file.
        /// </summary>
        public class ProjectItem
        {
            public string FilePath { get; set; } = "";
        }

        public VisualStudioDataObject(IDataObject aDataObject)
        {
            foreach (string lFormat in fFormats)
            {
                if (aDataObject.GetDataPresent(lFormat) && aDataObject.GetData(lFormat) is MemoryStream lStream)
                {
                    byte[] lData = lStream.ToArray();
                    // DROPFILES: the offset of the texts, a point (8 bytes), the non-client flag and
                    // the flag that the texts are UTF-16
                    int lOffset = BitConverter.ToInt32(lData, 0);
                    bool lWide = BitConverter.ToInt32(lData, 16) != 0;
                    string lTexts = (lWide ? Encoding.Unicode : Encoding.Default).GetString(lData, lOffset, lData.Length - lOffset);
                    foreach (string lText in lTexts.Split('\0', StringSplitOptions.RemoveEmptyEntries))
                        FileList.Add(new ProjectItem { FilePath = lText.Substring(lText.LastIndexOf('|') + 1) });
                    break;
                }
            }
        }

        public List<ProjectItem> FileList { get; } = new List<ProjectItem>();
    }
}
