using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SELLEVEX
{
	public static class Archive
  {
    /// <summary>
    /// Result codes returned by the public methods. Archive methods here only ever produce eNoError
    /// or eArchiveErrors, and restore methods only eNoError or eRestoreErrors, so OR-ing results of
    /// one kind still gives one of these codes (4 | 4 = 4, 0 | 5 = 5).
    /// </summary>
    public const int eNoError = 0;
    public const int eCountNotConnect = 1;
    public const int eCouldNotFindServices = 2;
    public const int eCouldNotFindArchiveForRestore = 3;
    public const int eArchiveErrors = 4;
    public const int eRestoreErrors = 5;

		public const string folderData = "data";
    public const string folderSchema = "schema";
    public const string folderStore = "store";
		/// <summary>
		/// Names of the third path segment, which tells the archive and restore code which kind of
		/// element an entry belongs to.
		/// </summary>
		public const string setCollections = "collections";
    public const string setKeyValueSets = "keyvalues";
		public const string setMatrices = "matrices";

    /// <summary>
    /// Makes two passes over aData.BinStates. The first counts the bins that pass the filter so
    /// each bin gets an equal share of progress. The second archives those bins and records their
    /// names in aBins. A bin passes when aAllFilter is true or it matches either the bin-name
    /// filter or the group filter. aSchema is set to true by ArchiveSchema as soon as any schema
    /// entry is written. The returned code is the OR of all per-bin results.
    /// </summary>
    public static int ArchiveBins(TWDData aData, bool aAllFilter, string aBinFilter,
      string aGroupFilter, ZipArchive aZipArchive, List<string> aErrors, List<string> aBins, ref bool aSchema,
      CancellationTokenSource aCancel = null, Action<double, bool> aOnProgress = null, bool aStoreAsCSV = false,
      bool aArchiveSchemas = true)
    {
      int res = 0;

      HashSet<string> processedSchemas = new HashSet<string>();

      // count bins
      int count = 0;
      foreach (KeyValuePair<string, bool> pair in aData.BinStates)
      {
        string binName = pair.Key;
        if ((aAllFilter) || (TWDData.IsBin(binName, aBinFilter, false)) || (TWDData.IsBinInGroup(binName, aGroupFilter, false)))
        {
          count++;
        }
      }
      // Example: 4 matching bins give 0.25 per bin. With 0 matches no bin is processed, so the
      // fallback of 1.0 is never used for progress.
      double fraction = (count > 0) ? (1.0 / count) : 1.0;

      // process bins
      count = 0;
      foreach (KeyValuePair<string, bool> pair in aData.BinStates)
      {
        // This counter counts every bin in BinStates, matching or not, and is only used as the
        // position in ArchiveBin's log line.
        count++;
        string binName = pair.Key;
        if ((aAllFilter) || (TWDData.IsBin(binName, aBinFilter, false)) || (TWDData.IsBinInGroup(binName, aGroupFilter, false)))
        {
          aBins.Add(binName);
          res |= ArchiveBin(aData, binName, ref count, aZipArchive, aErrors, processedSchemas, ref aSchema,
            aCancel, aOnProgress, fraction, aStoreAsCSV, aArchiveSchemas);
        }
      }

      // process default schemas
      if (aArchiveSchemas)
      {
        // The names are upper-cased before the HashSet lookup, which compares exactly, so a
        // default schema is skipped only if it was already archived under the same upper-case
        // name.
        ArchiveSchema(aData.Connection, "MCInstances".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
        ArchiveSchema(aData.Connection, "MCGroups".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
        ArchiveSchema(aData.Connection, "MCSetups".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
        ArchiveSchema(aData.Connection, "MCNodes".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
        ArchiveSchema(aData.Connection, "MCServices".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
        ArchiveSchema(aData.Connection, "MCStartupInstances".ToUpper(), aZipArchive, aErrors, processedSchemas, ref aSchema);
      }
      return res;
    }

    /// <summary>
    /// Archives all collections, then key/value sets, then matrices of one bin. After each element
    /// it reports aFraction divided by the bin's total element count, so the increments of a fully
    /// processed bin add up to aFraction. For example, fraction 0.25 with 3 collections and 1
    /// key/value set reports 0.0625 four times. When the bin has no elements, count is 0 but no
    /// loop body runs, so the division is never evaluated. The boolean passed to aOnProgress is
    /// true once any error has occurred in this bin.
    /// </summary>
    public static int ArchiveBin(TWDData aData, string aBinName, ref int c, ZipArchive aZipArchive, List<string> aErrors,
      HashSet<string> aProcessedSchemas, ref bool aSchema, CancellationTokenSource? aCancel = null, Action<double, bool> aOnProgress = null,
      double aFraction = 1.0, bool aStoreAsCSV = false, bool aArchiveSchemas = true)
    {
      int res = 0;
      Log.WriteLn($"processing bin {aBinName} ({c}/{aData.BinStates.Count})");

      TWDBin bin = aData.GetBin(aBinName, true);
      // InquireStates is called before the three state dictionaries are counted and enumerated
      // below.
      bin.InquireStates();

      int count = bin.CollectionStates.Count + bin.KeyValueSetStates.Count + bin.MatrixStates.Count;
      int j = 0;

      // process collections
      foreach (KeyValuePair<string, bool> collectionPair in bin.CollectionStates)
      {
        j++;
        string collectionName = collectionPair.Key;
        res |= ArchiveCollection(bin, collectionName, j, aZipArchive, aErrors, aProcessedSchemas, ref aSchema, aStoreAsCSV, aArchiveSchemas);
        if (aOnProgress != null)
        {
          aOnProgress((double)aFraction * (1.0 / count), (res != 0));
        }
        // Cancellation is checked after each element. The later loops are guarded as well, so a
        // cancel also skips every remaining element kind of this bin.
        if (aCancel?.IsCancellationRequested == true)
        {
          break;
        }
      }

      // process key/value sets
      j = 0;
      if (aCancel?.IsCancellationRequested != true)
      {
        foreach (KeyValuePair<string, bool> keyValueSetPair in bin.KeyValueSetStates)
        {
          j++;
          string keyValueSetName = keyValueSetPair.Key;
          res |= ArchiveKeyValueSet(bin, keyValueSetName, j, aZipArchive, aErrors, aStoreAsCSV);
          if (aOnProgress != null)
          {
            aOnProgress((double)aFraction * (1.0 / count), (res != 0));
          }
          if (aCancel?.IsCancellationRequested == true)
          {
            break;
          }
        }
      }

      // process matrices
      j = 0;
      if (aCancel?.IsCancellationRequested != true)
      {
        foreach (KeyValuePair<string, bool> matrixPair in bin.MatrixStates)
        {
          j++;
          string matrixName = matrixPair.Key;
          res |= ArchiveMatrix(bin, matrixName, j, aZipArchive, aErrors, aProcessedSchemas, ref aSchema, aStoreAsCSV, aArchiveSchemas);
          if (aOnProgress != null)
          {
            aOnProgress((double)aFraction * (1.0 / count), (res != 0));
          }
          if (aCancel?.IsCancellationRequested == true)
          {
            break;
          }
        }
      }

      return res;
    }

    /// <summary>
    /// Writes one collection in one of two forms. In CSV form it writes data.txt for the rows
    /// loaded with a NaN timestamp, then one ts-&lt;timestamp&gt;.txt per timestamp returned by
    /// InquireTimestamps. In binary form it opens the collection, inquires the full range from
    /// negative to positive infinity and writes the returned buffers to a single "deltas" entry.
    /// The schema is archived afterwards whenever aArchiveSchemas is set, even if the data step
    /// failed.
    /// </summary>
    public static int ArchiveCollection(TWDBin aBin, string aCollectionName, int c, ZipArchive aZipArchive,
      List<string> aErrors, HashSet<string> aProcessedSchemas, ref bool aSchema, bool aStoreAsCSV = false,
      bool aArchiveSchemas = true)
    {
      int res = 0;
      string fullCollectionName = $"{aBin}.{aCollectionName}";
      if (aStoreAsCSV)
      {
        Log.Progress($"processing collection {fullCollectionName}: csv, non-timestamped ({c}/{aBin.CollectionStates.Count})");

        // non-timestamped
        using (TWDDataTable dataTable = new TWDDataTable(aBin, aCollectionName))
        {
          dataTable.LoadInitialData("", double.NaN, double.NaN);
          using (Stream stream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setCollections, aCollectionName, "data.txt")).Open())
          {
            dataTable.CSVToStream(stream);
            stream.Close();
            dataTable.UnLink();
          }
        }

        // timestamped
        TWDCollectionBase collection = new TWDCollectionBase(aBin, aCollectionName);
        // Each timestamp gets its own entry so RestoreCollection can load it again at that
        // timestamp.
        SortedSet<double> timestamps = collection.InquireTimestamps(false);
        int j = 0;
        foreach (var timeStamp in timestamps)
        {
          j++;
          Log.Progress($"processing collection {fullCollectionName}: csv, timestamp {timeStamp.ToString(CultureInfo.InvariantCulture)} ({j}/{timestamps.Count}, {c}/{aBin.CollectionStates.Count})");
          using (TWDDataTable dataTable = new TWDDataTable(aBin, aCollectionName))
          {
            dataTable.LoadInitialData("", timeStamp, double.NaN);
            // The invariant culture keeps the decimal point fixed, so the name parses back with
            // double.Parse in RestoreCollection. For example, 3600 gives "ts-3600.txt" and 1.5
            // gives "ts-1.5.txt".
            using (Stream stream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setCollections, aCollectionName, "ts-" + timeStamp.ToString(CultureInfo.InvariantCulture) + ".txt")).Open())
            {
              dataTable.CSVToStream(stream);
              stream.Close();
              dataTable.UnLink();
            }
          }
        }
      }
      else
      {
        // open collection
        aBin.EventEntry.Request(IMB5ProtocolWorld.Open(aCollectionName), out int err0);
        // A failed open or inquire is logged, appended to aErrors and flagged with eArchiveErrors,
        // and no entry is created for the data.
        if (err0 == 0)
        {
          // subscribe
          TEventEntry dataEntry = aBin.Data.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection(aBin.Domain + "." + aBin.Name, aCollectionName));
          string did = "ROALL";
          TByteBuffers dataBuffers = dataEntry.Request(IMB5ProtocolWorld.Inquire(did,
            double.NegativeInfinity, double.PositiveInfinity), out int err1);
          if (err1 == 0)
          {
            Log.Progress($"processing collection {fullCollectionName} ({c}/{aBin.CollectionStates.Count})");
            // put data chunks to zip archive
            using (Stream stream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setCollections, aCollectionName, "deltas")).Open())
            {
              // Each buffer is written as a 4-byte length from BitConverter (machine byte order)
              // followed by its bytes. A 10-byte delta, for example, takes 14 bytes. Empty buffers
              // are skipped, and restore passes this entry to WorldChunkedFile.ParseStream2.
              foreach (byte[] delta in dataBuffers.Buffers)
              {
                uint sz = (uint)delta.Length;
                if (sz > 0)
                {
                  stream.Write(BitConverter.GetBytes(sz));
                  stream.Write(delta);
                }
              }
              stream.Close();
              // The inquired buffers are cleared once all of them have been written to the entry.
              dataBuffers.Clear();
            }
          }
          else
          {
            string s = "could not inquire collection " + fullCollectionName;
            aErrors.Add(s);
            Log.WriteLn(s, LogLevel.llError);
            res = eArchiveErrors;
          }
        }
        else
        {
          string s = "could not open collection " + fullCollectionName;
          aErrors.Add(s);
          Log.WriteLn(s, LogLevel.llError);
          res = eArchiveErrors;
        }
      }

      if (aArchiveSchemas)
      {
        // get schema
        string schemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aCollectionName);
        res |= ArchiveSchema(aBin.Data.Connection, schemaName, aZipArchive, aErrors, aProcessedSchemas, ref aSchema);
      }
      return res;
    }

    /// <summary>
    /// Writes one matrix. In CSV form it is a single data.txt. In binary form it writes the X and Y
    /// index arrays to indexX and indexY, then one entry per field named by the field key in
    /// decimal. Every key already in matrix.Fields is registered before any data is read. A field
    /// without data is logged and flagged with eArchiveErrors, but it is not added to aErrors and
    /// the remaining fields are still written. The matrix is unlinked before its schema is
    /// archived.
    /// </summary>
    public static int ArchiveMatrix(TWDBin aBin, string aMatrixName, int c, ZipArchive aZipArchive,
      List<string> aErrors, HashSet<string> aProcessedSchemas, ref bool aSchema, bool aStoreAsCSV = false, bool aArchiveSchemas = true)
    {
      int res = 0;
      string fullMatrixName = $"{aBin}.{aMatrixName}";
      ODMatrix4<double> matrix = new ODMatrix4<double>(aBin, double.NaN, aMatrixName);
      foreach (var pair in matrix.Fields)
      {
        matrix.RegisterField(pair.Key, false);
      }
      if (aStoreAsCSV)
      {
        Log.Progress($"processing matrix {fullMatrixName}: csv ({c}/{aBin.MatrixStates.Count})");
        using (Stream dataStream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setMatrices, aMatrixName, "data.txt")).Open())
        {
          matrix.MatrixToCSVStream(dataStream);
          dataStream.Close();
        }
      }
      else
      {
        Log.Progress($"processing matrix {fullMatrixName}: bin ({c}/{aBin.MatrixStates.Count})");

        // save indices as int[]
        using (Stream indexXStream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setMatrices, aMatrixName, "indexX")).Open())
        {
          ODMatrix4<double>.MatrixToBinIndexStream(matrix.index2x, indexXStream);
          indexXStream.Close();
        }
        using (Stream indexYStream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setMatrices, aMatrixName, "indexY")).Open())
        {
          ODMatrix4<double>.MatrixToBinIndexStream(matrix.index2y, indexYStream);
          indexYStream.Close();
        }

        // save value arrays as double[]
        foreach (var pair in matrix.Fields)
        {
          if (pair.Value != null)
          {
            // The entry name is the decimal key, for example key 7 gives ".../7". RestoreMatrix
            // finds field entries by uint.TryParse on the entry name, so these names must stay
            // numeric.
            using (Stream dataStream = aZipArchive.CreateEntry(Path.Join(folderData, aBin.Name, setMatrices, aMatrixName, pair.Key.ToString())).Open())
            {
              ODMatrix4<double>.MatrixToBinFieldStream(pair.Value.Data, dataStream);
              dataStream.Close();
            }
          }
          else
          {
            Log.WriteLn($"processing matrix {fullMatrixName} in {aBin}: no field data for {pair.Key}", LogLevel.llError, 2);
            res |= eArchiveErrors;
          }
        }
      }
      matrix.UnLink();

      // get schema
      if (aArchiveSchemas)
      {
        string schemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aMatrixName);
        
        res |= ArchiveSchema(aBin.Data.Connection, schemaName, aZipArchive, aErrors, aProcessedSchemas, ref aSchema);
      }
      return res;
    }

    /// <summary>
    /// Writes a schema at most once per run. Names found in aProcessedSchemas are skipped, and the
    /// name is added only after a successful write, so a failed read is retried by later calls. A
    /// null aProcessedSchemas disables this check and a null aErrors is tolerated. The entry is the
    /// concatenation of the serialized schema entries, and ReadStoredSchema parses it back into
    /// name, key, type and options.
    /// </summary>
    public static int ArchiveSchema(TConnection aConnection, string aSchemaName, ZipArchive aZipArchive,
      List<string> aErrors, HashSet<string> aProcessedSchemas, ref bool aSchema)
    {
      int res = 0;
      if ((aProcessedSchemas == null) || (!aProcessedSchemas.Contains(aSchemaName)))
      {
        Dictionary<string, TWDSchemaEntry>? schemaEntries = new Dictionary<string, TWDSchemaEntry>();
        if (IMB5ProtocolWorld.SchemaRead(aConnection, aSchemaName, schemaEntries))
        {
          Log.Progress($"processing schema {aSchemaName}");
          using (Stream stream = aZipArchive.CreateEntry(Path.Join(folderSchema, aSchemaName + ".wsc")).Open())
          {
            foreach (KeyValuePair<string, TWDSchemaEntry> pair in schemaEntries)
            {
              byte[] entryBytes = IMB5ProtocolWorld.SchemaStoreEntry(pair.Key, pair.Value.key, pair.Value.type, pair.Value.options);
              stream.Write(entryBytes);
            }
            stream.Close();
            aProcessedSchemas?.Add(aSchemaName);
            // aSchema tells the caller that at least one schema entry was written during this run.
            aSchema = true;
          }
        }
        else
        {
          string s = "could not open schema  for " + aSchemaName;
          aErrors?.Add(s);
          Log.WriteLn(s, LogLevel.llError);
          res = eArchiveErrors;
        }
      }
      return res;
    }

    /// <summary>
    /// Writes one key/value set. No schema is archived for key/value sets. The set is opened with
    /// OpenAlt and inquired with a NaN range, then written either as "values" (length-prefixed
    /// buffers in the same layout as collection deltas) or as "values.txt" CSV.
    /// </summary>
    public static int ArchiveKeyValueSet(TWDBin bin, string keyValueSetName, int c, ZipArchive aZipArchive,
      List<string> aErrors, bool aStoreAsCSV = false)
    {
      int res = 0;

      // open key/value entry
      bin.EventEntry.Request(IMB5ProtocolWorld.OpenAlt(keyValueSetName), out int err0);
      if (err0 == 0)
      {
        // subscribe
        TEventEntry keyValueSetEvent = bin.Data.Connection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(bin.Domain + "." + bin.Name, keyValueSetName));
        TByteBuffers keyValueSetBuffers = keyValueSetEvent.Request(IMB5ProtocolWorld.Inquire(TWDProc.FIELD_ROALL,
                double.NaN, double.NaN), out int err1);
        if (err1 == 0)
        {
          Log.Progress($"processing key/value set {bin.Name}.{keyValueSetName} ({c}/{bin.KeyValueSetStates.Count})");

          // put pair chunks to zip archive
          using (Stream stream = aZipArchive.CreateEntry(Path.Join(folderData, bin.Name, setKeyValueSets, keyValueSetName, aStoreAsCSV ? "values.txt" : "values")).Open())
          {
            if (aStoreAsCSV)
            {
              // In CSV form the buffers are decoded into a dictionary first. A key that appears
              // again takes its later value, so each key produces exactly one data line after the
              // header.
              Dictionary<string, string> keyValueData = new Dictionary<string, string>();
              foreach (var buffer in keyValueSetBuffers.Buffers)
              {
                HandleStreamPairs(new TByteBuffer(buffer), keyValueData);
              }
              stream.Write(Encoding.UTF8.GetBytes(TWDKeyValueSet.CSVHeaderLine()));
              foreach (var pair in keyValueData)
              {
                stream.Write(Encoding.UTF8.GetBytes(TWDKeyValueSet.CSVDataLine(pair.Key, pair.Value)));
              }
            }
            else
            {
              foreach (byte[] pair in keyValueSetBuffers.Buffers)
              {
                uint sz = (uint)pair.Length;
                if (sz > 0)
                {
                  stream.Write(BitConverter.GetBytes(sz));
                  stream.Write(pair);
                }
              }
            }
            stream.Close();
            keyValueSetBuffers.Clear();
          }
        }
        else
        {
          string s = "could not inquire key/value set " + bin.Name + "." + keyValueSetName;
          aErrors.Add(s);
          Log.WriteLn(s, LogLevel.llError);
          res = eArchiveErrors;
        }

        // Reads tagged fields from one buffer. Tag 98 sets the current key and tag 26 stores a
        // value under it, so a value has to follow its key; a value read before any key is stored
        // under the empty string. Every other tag goes to HandleStreamKeysOrSkip, whose callback
        // parses the completed stream recursively into the same dictionary. key and streamID are
        // local, so each buffer or stream starts with an empty key.
        void HandleStreamPairs(TByteBuffer aBuffer, Dictionary<string, string> aKeyValueData)
        {
          string key = "";
          Guid streamID = Guid.Empty;
          while (aBuffer.Remaining > 0)
          {
            uint wireType = aBuffer.BB_read_uint32();
            if (wireType == 26)
            {
              string value = aBuffer.BB_read_string();
              aKeyValueData[key] = value;
            }
            else if (wireType == 98)
            {
              key = aBuffer.BB_read_string();
            }
            else
            {
              keyValueSetEvent.HandleStreamKeysOrSkip(aBuffer, wireType, ref streamID, (Stream aStream) =>
              {
                HandleStreamPairs(new TByteBuffer(((MemoryStream)aStream).ToArray()), aKeyValueData);
              });
            }
          }
        }
      }
      else
      {
        string s = "could not open key/value set " + bin.Name + "." + keyValueSetName;
        aErrors.Add(s);
        Log.WriteLn(s, LogLevel.llError);
        res = eArchiveErrors;
      }
      return res;
    }

    /// <summary>
    /// Size summary for one element. When it is filled from a folder, CompressedSize equals
    /// OriginalSize because both come from plain file lengths.
    /// </summary>
    public class ArchiveContentElement
    {
      public string Name { get; set; }
      public long CompressedSize { get; set; }
      public long OriginalSize { get; set; }
    }

    /// <summary>
    /// Groups the element summaries of one bin by element kind.
    /// </summary>
    public class ArchiveContentsBin
    {
      public string Name { get; set; }
      public List<ArchiveContentElement> Collections { get; } = new List<ArchiveContentElement>();
      public List<ArchiveContentElement> KeyValueSets { get; } = new List<ArchiveContentElement>();
      public List<ArchiveContentElement> Matrices { get; } = new List<ArchiveContentElement>();
    }

    /// <summary>
    /// Lists archive contents per bin. Bin names are matched case-insensitively, and the last bin
    /// found is cached so consecutive entries of the same bin skip the linear search. Each entry
    /// adds its own element, so a collection stored as data.txt plus several ts-*.txt files appears
    /// several times here, whereas ScanArchive merges those files into one element. Entries with
    /// fewer than five path segments or outside the data folder are ignored. An unknown set name
    /// still creates its bin, but without any element.
    /// </summary>
    public static List<ArchiveContentsBin> ArchiveContents(ZipArchive aZipArchive)
    {
      List <ArchiveContentsBin> bins = new List <ArchiveContentsBin>();
      ArchiveContentsBin cached = null;
      foreach (ZipArchiveEntry entry in aZipArchive.Entries)
      {
        // Splitting on both separators accepts either style. For example,
        // "data/b1/matrices/m1/indexX" gives five segments.
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 5) && (names[0].Equals(folderData, StringComparison.OrdinalIgnoreCase)))
        {
          string binName = names[1];
          if ((cached == null) || (!cached.Name.Equals(binName, StringComparison.OrdinalIgnoreCase)))
          {
            cached = null;
            foreach (ArchiveContentsBin bin in bins)
            {
              if (bin.Name.Equals(binName, StringComparison.OrdinalIgnoreCase))
              {
                cached = bin;
                break;
              }
            }
            if (cached == null)
            {
              cached = new ArchiveContentsBin()
              {
                Name = binName
              };
              bins.Add(cached);
            }
          }
          if (names[2].Equals(setCollections, StringComparison.OrdinalIgnoreCase))
          {
            cached.Collections.Add(new ArchiveContentElement()
              {
                Name = names[3],
                CompressedSize = entry.CompressedLength,
                OriginalSize = entry.Length
              });
          }
          else if (names[2].Equals(setKeyValueSets, StringComparison.OrdinalIgnoreCase))
          {
            cached.KeyValueSets.Add(new ArchiveContentElement()
              {
                Name = names[3],
                CompressedSize = entry.CompressedLength,
                OriginalSize = entry.Length
              });
          }
          else if (names[2].Equals(setMatrices, StringComparison.OrdinalIgnoreCase))
          {
            cached.Matrices.Add(new ArchiveContentElement()
              {
                Name = names[3],
                CompressedSize = entry.CompressedLength,
                OriginalSize = entry.Length
              });
          }
        }
      }
      return bins;
    }
    
    /// <summary>
    /// Same grouping as ArchiveContents, but files of one element are merged by summing their
    /// sizes. For example, data.txt (100 bytes, 40 compressed) and ts-1.txt (50 bytes, 20
    /// compressed) become one element of 150/60. Bins are keyed with the dictionary's default
    /// case-sensitive comparer, while elements within a bin are merged case-insensitively.
    /// </summary>
    public static List<ArchiveContentsBin> ScanArchive(ZipArchive aZipArchive)
    {
      Dictionary <string, ArchiveContentsBin> bins = new Dictionary <string, ArchiveContentsBin>();
      foreach (ZipArchiveEntry entry in aZipArchive.Entries)
      {
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 5) && (names[0].Equals(folderData, StringComparison.OrdinalIgnoreCase)))
        {
          string binName = names[1];
          ArchiveContentsBin bin;
          if (!bins.TryGetValue(binName, out bin))
          {
            bin = new ArchiveContentsBin()
            {
              Name = names[1]
            };
            bins[binName] = bin;
          }
          if (names[2].Equals(setCollections, StringComparison.OrdinalIgnoreCase))
          {
            UpdateScanArchiveElement(bin.Collections, names[3], entry.Length, entry.CompressedLength);
          }
          else if (names[2].Equals(setKeyValueSets, StringComparison.OrdinalIgnoreCase))
          {
            UpdateScanArchiveElement(bin.KeyValueSets, names[3], entry.Length, entry.CompressedLength);
          }
          else if (names[2].Equals(setMatrices, StringComparison.OrdinalIgnoreCase))
          {
            UpdateScanArchiveElement(bin.Matrices, names[3], entry.Length, entry.CompressedLength);
          }
        }
      }
      return bins.Values.ToList();
    }

    /// <summary>
    /// Builds the same summary from an unpacked folder laid out as
    /// &lt;root&gt;/store/&lt;bin&gt;/&lt;set&gt;/&lt;name&gt;/. Each element's size is the total
    /// size of the files directly inside its folder. A missing store folder makes
    /// Directory.GetDirectories throw DirectoryNotFoundException, while missing set folders are
    /// simply skipped.
    /// </summary>
    public static List<ArchiveContentsBin> ScanArchive(string aFolderPath)
    {
      Dictionary<string, ArchiveContentsBin> bins = new Dictionary<string, ArchiveContentsBin>();

      foreach (var binPath in Directory.GetDirectories(Path.Combine(aFolderPath, folderStore)))
      {
        string binName = Path.GetFileName(binPath);
        ArchiveContentsBin archiveBin = new ArchiveContentsBin()
        {
          Name = binName
        };
        bins[binName] = archiveBin;

        string collectionsPath = Path.Combine(binPath, setCollections);
        if (Directory.Exists(collectionsPath))
        {
          foreach (var collectionPath in Directory.GetDirectories(collectionsPath))
          {
            string collectionName = Path.GetFileName(collectionPath);
            long size = GetElementSize(collectionPath);
            UpdateScanArchiveElement(archiveBin.Collections, collectionName, size, size);
          }
        }

        string keyValueSetsPath = Path.Combine(binPath, setKeyValueSets);
        if (Directory.Exists(keyValueSetsPath))
        {
          foreach (var keyValueSetPath in Directory.GetDirectories(keyValueSetsPath))
          {
            string keyValueSetName = Path.GetFileName(keyValueSetPath);
            long size = GetElementSize(keyValueSetPath);
            UpdateScanArchiveElement(archiveBin.KeyValueSets, keyValueSetName, size, size);
          }
        }

        string matricesPath = Path.Combine(binPath, setMatrices);
        if (Directory.Exists(matricesPath))
        {
          foreach (var matrixPath in Directory.GetDirectories(matricesPath))
          {
            string matrixName = Path.GetFileName(matrixPath);
            long size = GetElementSize(matrixPath);
            UpdateScanArchiveElement(archiveBin.Matrices, matrixName, size, size);
          }
        }
      }
      return bins.Values.ToList();
    }

    /// <summary>
    /// DirectoryInfo.GetFiles without search options returns only the top-level files, so files in
    /// subfolders are not counted. An empty folder gives 0.
    /// </summary>
    private static long GetElementSize(string aFolder)
    {
      long res = 0;
      DirectoryInfo di = new DirectoryInfo(aFolder);

      FileInfo[] files = di.GetFiles();
      foreach (FileInfo file in files)
      {
        res += file.Length;
      }
      return res;
    }

    /// <summary>
    /// Linear, case-insensitive search for aName. A match has both sizes added to it; otherwise a
    /// new element is appended with the given sizes.
    /// </summary>
    private static void UpdateScanArchiveElement(List<ArchiveContentElement> aSet, string aName, long aOriginalSize, long aCompressedSize)
    {
      foreach (ArchiveContentElement element in aSet)
      {

        if (element.Name.Equals(aName, StringComparison.OrdinalIgnoreCase))
        {
          element.OriginalSize += aOriginalSize;
          element.CompressedSize += aCompressedSize;
          return;
        }
      }
      aSet.Add(new ArchiveContentElement()
        {
          Name = aName,
          OriginalSize = aOriginalSize,
          CompressedSize = aCompressedSize
        });
    }

    /// <summary>
    /// Restores every entry in archive order. Data entries of bins that pass the same filter as
    /// ArchiveBins are sent to the restorer for their set kind. When aDefaultSchemas is set, schema
    /// entries go to RestoreDefaultSchemaEntry, whose result is not added to err. i counts every
    /// entry, schema entries included, and is only used in the restorers' log lines. The collection
    /// restorer reads its schema from the archive itself, so entry order does not affect key
    /// translation.
    /// </summary>
    public static int RestoreArchive(ZipArchive aZipArchive, TWDData aData,
      bool aAllFilter = true, string aBinFilter = "", string aGroupFilter = "", 
      bool aDefaultSchemas = true)
    {
      int err = 0;
      int i = 0;
      // Shared across all entries so a collection stored in several files is truncated only once,
      // before its first file is loaded.
      HashSet<string> truncatedCollections = new HashSet<string>();
      foreach (ZipArchiveEntry entry in aZipArchive.Entries)
      {
        // "data\<bin name>\<data category>\<data name>\<file>"
        i++;
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 5) && (names[0].Equals(folderData, StringComparison.OrdinalIgnoreCase)))
        {
          string binName = names[1];
          if ((aAllFilter) || (TWDData.IsBin(binName, aBinFilter, false)) || (TWDData.IsBinInGroup(binName, aGroupFilter, false)))
          {
            TWDBin bin = aData.GetBin(binName, true);
            if (names[2].Equals(setCollections, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreCollection(entry, names[4], i, bin, names[3], truncatedCollections);
            }
            else if (names[2].Equals(setKeyValueSets, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreKeyValueSet(entry, names[4], i, bin, names[3]);
            }
            else if (names[2].Equals(setMatrices, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreMatrix(entry, names[4], i, bin, names[3]);
            }
          }
        }
        else if ((aDefaultSchemas) && (names.Length >= 2) && (names[0].Equals(folderSchema, StringComparison.OrdinalIgnoreCase)))
        {
          // The entry's file name without ".wsc" is mapped to a schema name, which
          // RestoreDefaultSchemaEntry then compares against its fixed list.
          string collectionName = Path.GetFileNameWithoutExtension(names[1]);
          string schemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(collectionName);
          RestoreDefaultSchemaEntry(aData, entry, schemaName);
        }
      }
      return err;
    }

    /// <summary>
    /// Restores only the elements selected in aDataPaths. After each entry it reports the entry
    /// count to aOnProgress and checks for cancellation, so a cancel stops after the current entry
    /// has finished.
    /// </summary>
    public static int RestoreArchive(ZipArchive aZipArchive, TWDData aData, List<string> aDataPaths, Action<int> aOnProgress = null, 
      CancellationTokenSource aCancel = null, bool aDefaultSchemas = true)
    {
      int err = 0;
      int i = 0;
      HashSet<string> truncatedCollections = new HashSet<string>();
      foreach (ZipArchiveEntry entry in aZipArchive.Entries)
      {
        // "data\<bin name>\<data category>\<data name>\<file>"
        i++;
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 5) && (names[0].Equals(folderData, StringComparison.OrdinalIgnoreCase)))
        {
          string binName = names[1];
          // Path.Combine uses the platform separator and List.Contains compares exactly. Selection
          // strings must therefore look like "b1\collections\c1" on Windows or "b1/collections/c1"
          // elsewhere, with matching case.
          string binPath = Path.Combine(names[1], names[2], names[3]);
          if (aDataPaths.Contains(binPath))
          {
            TWDBin bin = aData.GetBin(binName, true);
            if (names[2].Equals(setCollections, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreCollection(entry, names[4], i, bin, names[3], truncatedCollections);
            }
            else if (names[2].Equals(setKeyValueSets, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreKeyValueSet(entry, names[4], i, bin, names[3]);
            }
            else if (names[2].Equals(setMatrices, StringComparison.OrdinalIgnoreCase))
            {
              err |= RestoreMatrix(entry, names[4], i, bin, names[3]);
            }
          }
        }
        else if ((aDefaultSchemas) && (names.Length >= 2) && (names[0].Equals(folderSchema, StringComparison.OrdinalIgnoreCase)))
        {
          string collectionName = Path.GetFileNameWithoutExtension(names[1]);
          string schemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(collectionName);
          RestoreDefaultSchemaEntry(aData, entry, schemaName);
        }
        if (aOnProgress != null)
        {
          aOnProgress(i);
        }
        if (aCancel?.IsCancellationRequested == true)
        {
          break;
        }
      }
      return err;
    }

    /// <summary>
    /// Walks aDataPaths, reporting the path count to aOnProgress after each one and stopping when
    /// cancellation is requested. err is not changed here, so the result is 0.
    /// </summary>
    public static int RestoreArchive(string aRootFolder, TWDData aData, List<string> aDataPaths,
      Action<int> aOnProgress = null, CancellationTokenSource aCancel = null, bool aDefaultSchemas = true)
    {
      int err = 0;
      int i = 0;
      foreach (string dataPath in aDataPaths)
      {
        // "dataPath = data\binName\categoryName\exemplarName
        i++;
        string[] names = dataPath.Split('\\', '/');
        if ((names.Length >= 5) && (names[0].Equals(folderData, StringComparison.OrdinalIgnoreCase)))
        {
          string binName = names[1];
          string binPath = Path.Combine(names[1], names[2], names[3]);
          if (aDataPaths.Contains(binPath))
          {
            aData.GetBin(binName, true);
          }
        }
        if (aOnProgress != null)
        {
          aOnProgress(i);
        }
        if (aCancel?.IsCancellationRequested == true)
        {
          break;
        }
      }
      return err;
    }

    /// <summary>
    /// Only acts on the six default schema names, compared case-insensitively. Each stored field is
    /// registered through a schema inquire request on the schema event entry. A failed request for
    /// a field is logged as a warning and does not stop the others or affect any return code. A
    /// null list, meaning the entry held no name tags, is logged as a missing or empty schema.
    /// </summary>
    private static void RestoreDefaultSchemaEntry(TWDData aData, ZipArchiveEntry aZipArchiveEntry, string aSchemaName)
    {
      if ((aSchemaName.Equals("MCInstances", StringComparison.OrdinalIgnoreCase)) ||
        (aSchemaName.Equals("MCGroups", StringComparison.OrdinalIgnoreCase)) ||
        (aSchemaName.Equals("MCSetups", StringComparison.OrdinalIgnoreCase)) ||
        (aSchemaName.Equals("MCNodes", StringComparison.OrdinalIgnoreCase)) ||
        (aSchemaName.Equals("MCServices", StringComparison.OrdinalIgnoreCase)) ||
        (aSchemaName.Equals("MCStartupInstances", StringComparison.OrdinalIgnoreCase)))
      {
        List<TWDSchemaEntry> list = ReadStoredSchema(aZipArchiveEntry);
        TEventEntry schemaEntry = aData.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection(folderSchema, IMB5ProtocolWorld.CollectionNameToSchemaName(aSchemaName, true)));
        if (list != null)
        {
          foreach (var item in list)
          {
            schemaEntry.Request(
                      IMB5ProtocolWorld.SchemaInquireKeyOnName(item.name,
                        TByteBuffer.KeyToWireType(item.key), item.type, item.options,
                        TByteBuffer.KeyToTag(item.key)), out int err, 0, null);
            if (err != 0)
            {
              Log.WriteLn($"{aSchemaName}.{item.name}: error ({err}) registering field", LogLevel.llWarning);
            }
          }
        }
        else
        {
          Log.WriteLn("missing or empty schema for " + aSchemaName, LogLevel.llWarning);
        }
      }
    }

    /// <summary>
    /// Restores one file of a collection in three steps. It merges every matching schema entry
    /// found in the archive, reads the collection's current schema, and builds a key translation
    /// between the two. If BuildKeyTranslation fails, no data is touched and eRestoreErrors is
    /// returned. Otherwise the file name picks the format: "deltas" chunks, "data.txt" rows without
    /// timestamp, or "ts-&lt;timestamp&gt;.txt" rows at that timestamp. Any other name is logged
    /// and returns eRestoreErrors.
    /// </summary>
    public static int RestoreCollection(ZipArchiveEntry aZipArchiveEntry, string aFileName, int i, 
      TWDBin aBin, string aCollectionName, HashSet<string> aTruncatedCollections)
    {
      int res = 0;

      // get collection name
      string fullCollectionName = $"{aBin}.{aCollectionName}";
      Log.Progress($"processing collection {fullCollectionName}: {aZipArchiveEntry.CompressedLength}/{aZipArchiveEntry.Length} ({i}/{aZipArchiveEntry.Archive.Entries.Count})");

      // get schema and arrange keys for translation:
      Dictionary<string, TWDSchemaEntry> storedKeysAndFields = new Dictionary<string, TWDSchemaEntry>();

      // 1. get packed schema
      string packedSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aCollectionName);
      List<TWDSchemaEntry> packedKeysAndFields = new List<TWDSchemaEntry>();
      // Unlike RestoreMatrix, this scan does not stop at the first match, so every schema entry
      // with the matching name contributes its fields.
      foreach (ZipArchiveEntry entry in aZipArchiveEntry.Archive.Entries)
      {
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 2) && (names[0].Equals(folderSchema, StringComparison.OrdinalIgnoreCase) &&
            (Path.GetFileNameWithoutExtension(names[1]).Equals(packedSchemaName, StringComparison.OrdinalIgnoreCase))))
        {
          List<TWDSchemaEntry> schema = ReadStoredSchema(entry);
          if (schema != null)
          {
            foreach (TWDSchemaEntry item in schema)
            {
              packedKeysAndFields.Add(item);
            }
          }
        }
      }

      // 2. get current schema      
      IMB5ProtocolWorld.SchemaRead(aBin.Data.Connection, aCollectionName, storedKeysAndFields);

      // 3. build key translation
      Dictionary<uint, KeyTranslationEntry> keyTranslation = new Dictionary<uint, KeyTranslationEntry>();
      if (Upload.BuildKeyTranslation(packedKeysAndFields, storedKeysAndFields, keyTranslation,
        aBin.Data.Connection, aCollectionName, "collection", false))
      {
        // process data, truncate when requested
        if (aFileName.Equals("deltas", StringComparison.OrdinalIgnoreCase))
        {
          // restore chunks from zip
          TEventEntry entry = Upload.OpenCollection(aBin.Data.Connection, aBin.Name, aCollectionName);
          // HashSet.Add returns true only for the first file of this collection. Truncation
          // therefore happens once, and later files such as ts-*.txt are loaded after data.txt
          // without clearing it.
          if (aTruncatedCollections.Add(fullCollectionName))
          {
            Upload.TruncateCollection(entry);
          }
          using (Stream stream = aZipArchiveEntry.Open())
          {
            WorldChunkedFile.ParseStream2(stream, (byte[] chunk) =>
            {
              // Chunks are rewritten with the key translation only when it has entries; otherwise
              // they are sent unchanged.
              entry.SignalEventOrStream((keyTranslation.Count > 0) ? Upload.TranslateChunk(chunk, keyTranslation) : chunk);
            });
            stream.Close();
          }

        }
        else if (aFileName.Equals("data.txt", StringComparison.OrdinalIgnoreCase))
        {
          using (TWDDataTable dataTable = new TWDDataTable(aBin, aCollectionName))
          {
            if (aTruncatedCollections.Add(fullCollectionName))
            {
              dataTable.Truncate();
            }
            using (Stream stream = aZipArchiveEntry.Open())
            {
              // The buffer is sized from the entry's uncompressed Length. ReadExactly throws
              // EndOfStreamException if the stream yields fewer bytes.
              byte[] bytes = new byte[aZipArchiveEntry.Length];
              stream.ReadExactly(bytes);
              stream.Close();
              string csv = Encoding.UTF8.GetString(bytes);
              bytes = null;
              dataTable.FromCSV(csv, double.NaN);
              dataTable.UnLink();
            }
          }
        }
        else if ((aFileName.StartsWith("ts-", StringComparison.OrdinalIgnoreCase)) &&
          (aFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
          
          // Strips the "ts-" prefix and the ".txt" suffix. For "ts-3600.txt" (length 11) this is
          // Substring(3, 11 - 4 - 3 = 4), giving "3600". A non-numeric middle makes double.Parse
          // throw FormatException.
          double timeStamp = double.Parse(aFileName.Substring(3, aFileName.Length - 4 - 3), CultureInfo.InvariantCulture);
          using (TWDDataTable dataTable = new TWDDataTable(aBin, aCollectionName))
          {
            if (aTruncatedCollections.Add(fullCollectionName))
            {
              dataTable.Truncate();
            }
            using (Stream stream = aZipArchiveEntry.Open())
            {
              byte[] bytes = new byte[aZipArchiveEntry.Length];
              stream.ReadExactly(bytes);
              stream.Close();
              string csv = Encoding.UTF8.GetString(bytes);
              bytes = null;
              dataTable.FromCSV(csv, timeStamp);
              dataTable.UnLink();
            }
          }
        }
        else
        {
          Log.WriteLn($"expected file name 'deltas', 'data.txt' or 'ts-*.txt' for collection {fullCollectionName} but found '{aFileName}'", LogLevel.llError);
          res = eRestoreErrors;
        }
      }
      else
      {
        res = eRestoreErrors;
      }
      return res;
    }

    /// <summary>
    /// Parses a .wsc entry into schema entries, or returns null when it holds no name tag. A name
    /// tag emits an entry using the most recent key, type and options seen, so those fields must
    /// come before the name and carry over to later names unless they are overwritten. For example,
    /// key 5, type "double", name "a", name "b" gives a and b both with key 5 and type "double".
    /// Streamed parts are completed by streamCache and parsed recursively into the same list, each
    /// starting with a fresh key, name, type and options.
    /// </summary>
    public static List<TWDSchemaEntry> ReadStoredSchema(ZipArchiveEntry aZipArchiveEntry)
    {
      List<TWDSchemaEntry> res = null;
      TStreamCache streamCache = new TStreamCache();
      Guid streamID = Guid.Empty;
      using (Stream stream = aZipArchiveEntry.Open())
      {
        byte[] bytes = new byte[aZipArchiveEntry.Length];
        stream.ReadExactly(bytes);
        stream.Close();
        HandleStreamSchema(bytes);
        // res is filled by the local function called just before, and is read only after that call
        // returns.
        return res;
      }

      void HandleStreamSchema(byte[] aChunk)
      {
        TByteBuffer bb = new TByteBuffer(aChunk);
        uint key = 0;
        string name = "";
        string type = "";
        string options = "";
        while (bb.Remaining > 0)
        {
          uint wireType = bb.BB_read_uint32();
          if (wireType == 120)
          {
            key = bb.BB_read_uint32();
          }
          else if (wireType == 98)
          {
            name = bb.BB_read_string();
            if (res == null)
            {
              res = new List<TWDSchemaEntry>();
            }
            res.Add(new TWDSchemaEntry()
            {
              name = name,
              key = key,
              type = type,
              options = options
            });
          }
          else if (wireType == 130)
          {
            type = bb.BB_read_string();
          }
          else if (wireType == 138)
          {
            options = bb.BB_read_string();
          }
          else
          {
            streamCache.HandleStreamKeysOrSkip(bb, wireType, ref streamID, (Stream aStream) =>
            {
              HandleStreamSchema(((MemoryStream)aStream).ToArray());
            });
          }
        }
      }
    }

    /// <summary>
    /// Restores one key/value set file without any key translation. Unlike collections, the set is
    /// truncated each time this is called, because no shared truncation set is kept for key/value
    /// sets. "values" chunks are sent unchanged; "values.txt" is loaded as CSV.
    /// </summary>
    public static int RestoreKeyValueSet(ZipArchiveEntry e, string aFileName, int i, TWDBin bin, string keyValueSetName)
    {
      int res = 0;

      // get key value set name
      Log.Progress($"processing key/value set {bin.Name}.{keyValueSetName} {e.CompressedLength}/{e.Length} ({i}/{e.Archive.Entries.Count})");

      if (aFileName.Equals("values", StringComparison.OrdinalIgnoreCase))
      {
        // restore chunks from zip
        TEventEntry keyValue = Upload.OpenKeyValueSet(bin.Data.Connection, bin.Name, keyValueSetName);
        Upload.TruncateKeyValueSet(keyValue);
        using (Stream stream = e.Open())
        {
          WorldChunkedFile.ParseStream2(stream, (byte[] chunk) =>
          {
            keyValue.SignalEventOrStream(chunk);
          });
          stream.Close();
        }
      }
      else if (aFileName.Equals("values.txt", StringComparison.OrdinalIgnoreCase))
      {
        TWDKeyValueSet keyValueSet = new TWDKeyValueSet(bin, keyValueSetName);
        keyValueSet.Truncate();
        using (Stream stream = e.Open())
        {
          byte[] bytes = new byte[e.Length];
          stream.ReadExactly(bytes);
          stream.Close();
          string csv = Encoding.UTF8.GetString(bytes);
          bytes = null;
          keyValueSet.FromCSV(csv);
        }
      }
      else
      {
        Log.WriteLn($"expected file name 'values' or 'values.txt'for key/value set {bin.Name}.{keyValueSetName} but found '{aFileName}'", LogLevel.llError);
        res = eRestoreErrors;
      }
      return res;
    }

    /// <summary>
    /// Restores a matrix after building a key translation in the same way as RestoreCollection,
    /// except that the schema scan stops at the first matching schema with entries. Only two file
    /// names trigger work: "data.txt", and "indexX", whose branch also loads the sibling indexY and
    /// numeric field entries. Entries named indexY or numeric therefore fall through both branches
    /// and return 0 without doing anything themselves.
    /// </summary>
    public static int RestoreMatrix(ZipArchiveEntry aZipArchiveEntry, string aFileName,
      int i, TWDBin aBin, string aMatrixName)
    {
      int res = 0;

      // get matrix
      string fullMatrixName = $"{aBin}.{aMatrixName}";
      Log.Progress($"processing matrix {fullMatrixName}: {aZipArchiveEntry.CompressedLength}/{aZipArchiveEntry.Length} ({i}/{aZipArchiveEntry.Archive.Entries.Count})");

      // get schema and arrange keys for translation:
      Dictionary<string, TWDSchemaEntry> storedKeysAndFields = new Dictionary<string, TWDSchemaEntry>();

      // 1. get packed schema
      string packedSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aMatrixName);
      List<TWDSchemaEntry> packedKeysAndFields = new List<TWDSchemaEntry>();

      foreach (ZipArchiveEntry entry in aZipArchiveEntry.Archive.Entries)
      {
        string[] names = entry.FullName.Split('\\', '/');
        if ((names.Length >= 2) && (names[0].Equals(folderSchema, StringComparison.OrdinalIgnoreCase)) &&
            (Path.GetFileNameWithoutExtension(names[1]).Equals(packedSchemaName, StringComparison.OrdinalIgnoreCase)))
        {
          List<TWDSchemaEntry> schema = ReadStoredSchema(entry);
          if (schema != null)
          {
            foreach (TWDSchemaEntry item in schema)
            {
              packedKeysAndFields.Add(item);
            }
            break;
          }
        }
      }
      

      // 2. get current schema      
      IMB5ProtocolWorld.SchemaRead(aBin.Data.Connection, aMatrixName, storedKeysAndFields);

      // 3. build key translation
      Dictionary<uint, KeyTranslationEntry> keyTranslation = new Dictionary<uint, KeyTranslationEntry>();
      if (Upload.BuildKeyTranslation(packedKeysAndFields, storedKeysAndFields, keyTranslation,
        aBin.Data.Connection, aMatrixName, "matrix", false))
      {
        if (aFileName.Equals("data.txt", StringComparison.OrdinalIgnoreCase))
        {
          using (Stream stream = aZipArchiveEntry.Open())
          {
            byte[] bytes = new byte[aZipArchiveEntry.Length];
            stream.ReadExactly(bytes);
            stream.Close();
            string csv = Encoding.UTF8.GetString(bytes);
            bytes = null;
            // The first non-empty line is the tab-separated header of ids. Each id is added to
            // both the X and Y index, so the result is square with the same ids on both axes. This
            // CSV path does not use keyTranslation.
            string[] lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            List<int> header = ODMatrix4<double>.CSVToMatrixHeader(lines[0], '\t');
            ODMatrix4<double> matrix = new ODMatrix4<double>(aBin, double.NaN, aMatrixName);
            foreach (int id in header)
            {
              matrix.CheckAddToIndexX(id);
              matrix.CheckAddToIndexY(id);
            }
            // The index is signalled before any row data is parsed, and all field data is
            // signalled after the last row.
            matrix.SignalIndex();
            TWDField<double> rowCache = null;
            for (int j = 1; j < lines.Length; j++)
            {
              ODMatrix4<double>.CSVToData(lines[j], matrix, v => v, ref rowCache, '\t');
            }
            foreach (var item in matrix.Fields)
            {
              item.Value.SignalAllData();
            }
            matrix.UnLink();
          }
        }
        else if (aFileName.Equals("indexX", StringComparison.OrdinalIgnoreCase))
        {
          ODMatrix4<double> matrix = new ODMatrix4<double>(aBin, double.NaN, aMatrixName);
          using (Stream indexXStream = aZipArchiveEntry.Open())
          {
            byte[] indexXBytes = new byte[aZipArchiveEntry.Length];
            indexXStream.ReadExactly(indexXBytes);
            indexXStream.Close();
            // MemoryMarshal.Cast reinterprets the bytes as 4-byte ints in machine byte order and
            // drops any trailing partial int. For example, 12 bytes give 3 ids.
            ReadOnlySpan<int> indexXArray = MemoryMarshal.Cast<byte, int>(indexXBytes);
            foreach (int id in indexXArray.ToArray())
              matrix.CheckAddToIndexX(id);
          }
          // The base path is the entry's full name minus its file name. For example,
          // "data/b1/matrices/m1/indexX" gives "data/b1/matrices/m1/", which is used to find the
          // sibling entries of this matrix.
          string indexYPath = aZipArchiveEntry.FullName;
          int length = aZipArchiveEntry.Name.Length;
          string basePath = indexYPath.Substring(0, indexYPath.Length - length);
          foreach (ZipArchiveEntry ze in aZipArchiveEntry.Archive.Entries)
          {
            if ((ze.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) && (ze.Name.Equals("indexY", StringComparison.OrdinalIgnoreCase)))
            {
              using (Stream indexYStream = ze.Open())
              {
                byte[] indexYBytes = new byte[ze.Length];
                indexYStream.ReadExactly(indexYBytes);
                indexYStream.Close();
                ReadOnlySpan<int> indexYArray = MemoryMarshal.Cast<byte, int>(indexYBytes);
                foreach (int id in indexYArray.ToArray())
                  matrix.CheckAddToIndexY(id);
              }
              break;
            }
          }
          // Both indices are signalled before any field data is registered and sent.
          matrix.SignalIndex();
          
          foreach (ZipArchiveEntry ze in aZipArchiveEntry.Archive.Entries)
          {
            // A numeric entry name is an archived field key. It is mapped through the translation
            // when present; otherwise the archived key is used as is. For example, archived key 3
            // translated to 7 is registered as field 7.
            if ((ze.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) &&
              (uint.TryParse(ze.Name, out uint key)))
            {
              uint translatedKey;
              if (keyTranslation.TryGetValue(key, out KeyTranslationEntry translation))
                translatedKey = translation.Key;
              else
              {
                translatedKey = key;
              }
              using (Stream stream = ze.Open())
              {
                byte[] bytes = new byte[ze.Length];
                stream.ReadExactly(bytes);
                stream.Close();
                var field = matrix.RegisterField(translatedKey, true, false);
                // Each 8 bytes become one double in machine byte order, which replaces the field's
                // data before it is signalled.
                field.Data = MemoryMarshal.Cast<byte, double>(bytes).ToArray();
                field.SignalAllData();
              }
            }
          }
          matrix.UnLink();
        }
      }
      else
      {
        res = eRestoreErrors;
      }
      return res;
    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException when the file does not exist.
    /// </summary>
    public static long FileSize(string aFileName)
    {
      FileInfo fileInfo = new FileInfo(aFileName);
      return fileInfo.Length;
    }
  }
}
