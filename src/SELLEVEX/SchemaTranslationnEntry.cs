/*
 * Pairs a translated key with a schema transformation.
 */
using System.Runtime.CompilerServices;

namespace SELLEVEX
{
    public class SchemaTranslationnEntry
    {
        public uint TranslatedKey;
        public SchemaTransformation Transformation;
    }
}
