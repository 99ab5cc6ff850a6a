/*
 * Declares the named choices for converting numbers between signed or unsigned integers and double
 * or float, or none.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Microsoft.Win32;

namespace SELLEVEX
{
    public enum SchemaTransformation
    {
        stNone, stSIntToDouble, stSIntToFloat, stUIntToDouble, stUIntToFloat, stDoubleToSInt, stFloatToSInt, stDoubleToUInt, stFloatToUInt
    }
}
