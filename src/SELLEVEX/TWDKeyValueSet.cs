/*
 * Mirrors one named key/value set of a bin in a local dictionary that hub events keep current and
 * that an inquire request refreshes before reads. Events and inquire responses both pass through
 * HandleEvent, so one parser applies every change. Writes update the dictionary first and then
 * signal the change to others. Every access to the dictionary locks it, so no caller sees it half
 * updated. The CSV region turns pairs into escaped, tab-separated lines and back.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SELLEVEX
{
    /// <summary>
    /// A bin's set of string values by key. Values that others set arrive as events and are kept;
    /// reads ask the store first, so they see what is stored now.
    /// </summary>
    public class TWDKeyValueSet
    {
        private readonly TWDBin fBin;
        private readonly string fName;
        private readonly TEventEntry fEventEntry;
        private readonly Dictionary<string, string> fValues = new Dictionary<string, string>();

        public TWDKeyValueSet(TWDBin aBin, string aName)
        {
            fBin = aBin;
            fName = aName;
            fEventEntry = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(aBin.Domain + "." + aBin.Name, aName), true, true);
            // Subscribing in the constructor applies changes from others from the moment the set
            // exists; Cleanup detaches the handler again.
            fEventEntry.Subscribe().OnEvent += HandleEvent;
        }

        public TWDBin Bin { get { return fBin; } }
        public string Name { get { return fName; } }
        public TEventEntry EventEntry { get { return fEventEntry; } }

        private void HandleEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            // The current key persists across fields, so a value field is stored under the latest
            // key field before it, or under "" if none came first; senders must put the key before
            // its value.
            string lKey = "";
            Guid lStreamID = Guid.Empty;
            lock (fValues)
            {
                while (aBuffer.Remaining > 0)
                {
                    uint lFieldKey = aBuffer.BB_read_uint32();
                    switch (lFieldKey)
                    {
                        case IMB5ProtocolWorld.keyKey:
                            lKey = aBuffer.BB_read_string();
                            break;
                        case IMB5ProtocolWorld.keyValue:
                            fValues[lKey] = aBuffer.BB_read_string();
                            break;
                        case IMB5ProtocolWorld.keyKeyRemoved:
                            fValues.Remove(aBuffer.BB_read_string());
                            break;
                        case IMB5ProtocolWorld.keyTruncate:
                            // The truncate field carries a payload, an empty string when Truncate
                            // sends it, which is skipped before the values are cleared.
                            aBuffer.BB_read_skip(lFieldKey);
                            fValues.Clear();
                            break;
                        default:
                            // Other fields go to the event entry, which skips them or collects
                            // stream fields and calls back with the stream's contents, parsed
                            // again by this method; the lock is taken again on the same thread,
                            // which Monitor locks allow.
                            aEventEntry.HandleStreamKeysOrSkip(aBuffer, lFieldKey, ref lStreamID, (aStream) => HandleEvent(aEventEntry, new TByteBuffer(aStream)));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads all pairs from the store; false when it does not answer.
        /// </summary>
        private bool Inquire()
        {
            // A failed request leaves the cached values as they were and returns false.
            TByteBuffers lResponses = fEventEntry.Request(IMB5ProtocolWorld.Inquire(), out int lResult);
            if (lResult != TRequest.reOK)
                return false;
            lock (fValues)
            {
                // Clearing and replaying under one lock means a reader sees either the old set or
                // the full new one, and keys no longer in the store drop out because the responses
                // lack them.
                fValues.Clear();
                foreach (byte[] lResponse in lResponses.Buffers)
                    HandleEvent(fEventEntry, new TByteBuffer(lResponse));
            }
            return true;
        }

        public string GetValue(string aKey, string aDefault)
        {
            // The inquire result is ignored, so when the store does not answer this returns the
            // value last seen in events, or aDefault for a key never seen.
            Inquire();
            lock (fValues)
                return fValues.TryGetValue(aKey, out string? lValue) ? lValue : aDefault;
        }

        public void SetValue(string aKey, string aValue)
        {
            lock (fValues)
                fValues[aKey] = aValue;
            // One event carries the key field followed by the value field, the order HandleEvent
            // relies on.
            fEventEntry.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, aKey), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, aValue)));
        }

        public bool GetValues(Dictionary<string, string> aValues)
        {
            // Pairs are merged into aValues: entries for other keys stay, the same keys are
            // overwritten, and on failure aValues is left untouched.
            if (!Inquire())
                return false;
            lock (fValues)
            {
                foreach (KeyValuePair<string, string> lPair in fValues)
                    aValues[lPair.Key] = lPair.Value;
            }
            return true;
        }

        public string[] InquireKeys()
        {
            Inquire();
            // The keys are copied under the lock, so the returned array does not change with later
            // events.
            lock (fValues)
                return new List<string>(fValues.Keys).ToArray();
        }

        public ulong Fingerprint()
        {
            return IMB5ProtocolWorld.Fingerprint(fEventEntry);
        }

        public void Truncate()
        {
            lock (fValues)
                fValues.Clear();
            fEventEntry.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyTruncate, ""));
        }

        public void Cleanup()
        {
            fEventEntry.OnEvent -= HandleEvent;
            fEventEntry.UnSubscribe();
        }

        #region CSV

        // a pair a line: key, tab, value; tabs, line ends and backslashes in them escaped
        private static string Escape(string aText)
        {
            // Backslashes are doubled first, since doing it later would double the backslashes
            // just added for tabs and line ends; for example a, tab, b becomes a\tb.
            return aText.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string UnEscape(string aText)
        {
            StringBuilder lText = new StringBuilder(aText.Length);
            for (int i = 0; i < aText.Length; i++)
            {
                // A backslash takes the next character: t, r and n map back to control characters,
                // any other (such as a second backslash) is kept as is, and a backslash at the
                // very end stays literal.
                if (aText[i] == '\\' && i + 1 < aText.Length)
                {
                    i++;
                    lText.Append(aText[i] switch { 't' => '\t', 'r' => '\r', 'n' => '\n', _ => aText[i] });
                }
                else
                    lText.Append(aText[i]);
            }
            return lText.ToString();
        }

        public static string CSVHeaderLine()
        {
            return "key\tvalue\n";
        }

        public static string CSVDataLine(string aKey, string aValue)
        {
            return Escape(aKey) + "\t" + Escape(aValue) + "\n";
        }

        /// <summary>
        /// Sets the pairs of a text made of CSVHeaderLine and CSVDataLine lines.
        /// </summary>
        public void FromCSV(string aCSV)
        {
            string[] lLines = aCSV.Split('\n');
            for (int i = 1; i < lLines.Length; i++)
            {
                int lTab = lLines[i].IndexOf('\t');
                if (lTab >= 0)
                    SetValue(UnEscape(lLines[i].Substring(0, lTab)), UnEscape(lLines[i].Substring(lTab + 1)));
            }
        }

        #endregion
    }
}
