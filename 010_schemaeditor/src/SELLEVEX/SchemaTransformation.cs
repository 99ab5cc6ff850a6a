/*
 * Lists numeric conversions between signed or unsigned integers and double or float, each with an
 * explicit code.
 */
namespace SELLEVEX {
  public enum SchemaTransformation: int {
    stNone = 0,
    stSIntToDouble = 1,
    stSIntToFloat = 2,

    stUIntToDouble = 3,
    stUIntToFloat = 4,

    stDoubleToSInt = 5,
    stFloatToSInt = 6,

    stDoubleToUInt = 7,
    stFloatToUInt = 8,
  }
}
