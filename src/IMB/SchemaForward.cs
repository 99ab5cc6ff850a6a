// The schema editor's view names SELLEVEX.Schema in assembly IMB (xmlns "clr-namespace:SELLEVEX;assembly=IMB",
// x:Static imb:Schema.FIELDTYPE_…); the class is the core's, SELLEVEX.csproj: IMB hands the name on to it.
[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(SELLEVEX.Schema))]
