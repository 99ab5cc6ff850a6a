/*
 * Declares a delegate type whose handlers receive eight values by reference.
 */
using System;

namespace SELLEVEX {
  /// <summary>
  /// Every parameter is ref, so assignments inside a handler change the caller's variables.
  /// </summary>
  public delegate void Prepare(ref String aModelName, ref String aModelVersion, ref String aPrefix, ref String aBin, ref String aBaseBin, ref Guid aID, ref TConnection aConnection, ref Boolean aManualStart);
}
