/*
 * Exposes fixed build values: two 64-bit numbers and a solution name.
 */
#pragma warning disable
using System;
static class Builtin
{
	public static Int64 CompileTime = 639317138623869769;
	public static Int64 CompileTimeUTC = 639317102623869769;
	public static String SolutionName = "storeeditor";
};
