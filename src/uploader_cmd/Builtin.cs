/*
 * Exposes two fixed long values as mutable static fields for other code.
 */
namespace uploader_cmd
{
    internal static class Builtin
    {
        public static long CompileTime = 639220569504939540L;
        public static long CompileTimeUTC = 639220497504939540L;
    }
}
