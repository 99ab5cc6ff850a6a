/// <summary>
/// Holds two public static long values named as compile times.
/// </summary>
internal static class Builtin
{
    public static long CompileTime = 639154140233119832L;
    public static long CompileTimeUTC = 639154068233119832L;
}
