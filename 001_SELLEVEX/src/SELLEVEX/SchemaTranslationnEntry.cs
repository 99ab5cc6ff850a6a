/*
 * Pairs a translated key with an optional schema transformation, both unset by default.
 */
namespace SELLEVEX {
  public class SchemaTranslationnEntry {
    public uint TranslatedKey = 0;
    public SchemaTransformation Transformation = null;
  }
}
