/*
 * Holds a translated key and the transformation to apply with it.
 */
using System.Numerics;

namespace SELLEVEX
{
    public class SchemaTranslationnEntry
    {
        public uint TranslatedKey;
        public SchemaTransformation Transformation;
    }
}
