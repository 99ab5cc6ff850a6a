/*
 * Pairs a translated unsigned key with the schema transformation that belongs to it.
 */
using System;
using System.Windows;
using Proj4Net;
using static System.Net.WebRequestMethods;
using static System.Reflection.Metadata.BlobBuilder;

namespace SELLEVEX
{
    public class SchemaTranslationnEntry
    {
        public UInt32 TranslatedKey;
        public SchemaTransformation Transformation;
    }

}
