/*
 * Declares TLocatorMode, whose three members are numbered zero to two in declaration order.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime;

namespace SELLEVEX
{
    public enum TLocatorMode
    {
        lmHubServer,
        lmHub,
        lmClient,
    };
}
