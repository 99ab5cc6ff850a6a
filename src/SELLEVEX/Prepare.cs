/*
 * A handler can overwrite each ref argument: model name, version, prefix, bins, ID, connection and
 * start flag.
 */
using System;

namespace SELLEVEX
{
    public delegate void Prepare(ref string aModelName,
        ref string aModelVersion,
        ref string aPrefix,
        ref string aBin,
        ref string aBaseBin,
        ref Guid aID,
        ref TConnection aConnection,
        ref bool aManualStart);
}
