/// <summary>
/// Exposes two public static long values, named as compile times, plain and UTC.
/// </summary>
static class Builtin
{
    public static long CompileTime = 639222951642973203;
    public static long CompileTimeUTC = 639222879642973203;
}
