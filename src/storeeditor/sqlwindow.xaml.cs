/*
 * A small console window over an in-memory SQLite database: Ctrl+Enter in Query runs one command
 * and appends its output to Results. "use bin" sets a default bin, and "import" copies a
 * collection from the TWDData store into a table whose columns come from the collection schema,
 * filled by per-field callbacks. select, delete and update run as SQL and print
 * semicolon-separated rows, or write them to a file named after a "|". "list tables", "clear" and
 * "?" handle housekeeping, and closing the window closes the database, cleans up the data object
 * and disconnects.
 */
using SELLEVEX;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data.Common;

namespace storeeditor
{
    /// <summary>
    /// Interaction logic for SQLWindow.xaml
    /// </summary>
    public partial class SQLWindow : Window
    {
        /// <summary>
        /// Because the database is in memory, every imported table exists only while this
        /// connection is open and is gone once Window_Closed closes it.
        /// </summary>
        private readonly SQLiteConnection fDatabase;
        /// <summary>
        /// The bin an import uses when its name has no "$" part; it stays empty until a "use bin"
        /// command runs.
        /// </summary>
        private string fBinName="";
        private readonly TWDData fData;
        private readonly TConnection fConnection;

        public SQLWindow(TConnection aConnection)
        {   InitializeComponent();
            fDatabase=new SQLiteConnection("DataSource=:memory:");
            fDatabase.Open();
            fConnection=aConnection;
            fData=new TWDData(fConnection,"data");
            Results.Text+=HelpText;
        }

        /// <summary>
        /// The raw literal drops the indentation shared with the closing quotes and excludes a
        /// final newline, so one is appended to keep the next output on its own line.
        /// </summary>
        const string HelpText=   """
                                 help
                                    use bin <bin-name>
                                    import ..
                                    list tables
                                    clear
                                    <sql>
                                 """+"\n";

        /// <summary>
        /// The database closes first, then the data object is cleaned up, and the connection passed
        /// to the constructor is disconnected last.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {   fDatabase.Close();
            fData?.Cleanup(false);
            fConnection.Disconnect();
        }

        private void Query_KeyDown(object sender, KeyEventArgs e)
        {   try
            {
                // Only Ctrl+Enter runs anything; every other key goes through to the text box
                // unchanged.
                if(e.Key==Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {   string command="";
                    // A selection runs exactly as selected. Without one, the statement around the
                    // caret is taken, bounded by the nearest ";" on each side.
                    if(Query.SelectionLength>0)
                    {   command=Query.SelectedText;
                    }
                    else
                    {   command=Query.Text;
                        // Worked example: for the text "a;bc;d" with the caret at 3, the forward
                        // scan stops at the ";" at index 4, leaving "a;bc". The backward scan from
                        // 3 stops after the ";" at index 1, giving "bc".
                        var start=Query.SelectionStart;
                        while(start<command.Length && command[start]!=';')
                        {   start++;
                        }
                        command=command[..start];
                        // Only the tail after the caret was cut, so SelectionStart is still a
                        // valid index into the shortened string.
                        start=Query.SelectionStart;
                        while(start>0 && command[start-1]!=';')
                        {   start--;
                        }
                        command=command[start..].Trim();
                     }
                    // Replacing "\n" before removing "\r" turns each "\r\n" into a single space. A
                    // statement spread over lines, such as "select\n*", then matches prefixes like
                    // "select ".
                    command=command.Replace("\n"," ").Replace("\r","");
                    if(command.StartsWith("use bin ",StringComparison.OrdinalIgnoreCase))
                    {   fBinName=command["use bin ".Length..].Trim();
                        Results.Text+="using bin "+fBinName+"\n";
                    }
                    else
                    if(command.StartsWith("import ",StringComparison.OrdinalIgnoreCase))
                    {   var wdname=command["import ".Length..].Trim();
                        // Worked example: "import hub.a$things" gives bin "hub.a", collection
                        // "things" and table "hub$a$things". With more than two "$"-separated
                        // parts, only the first and last are used.
                        var parts=wdname.Split('$');
                        var collectionName=parts[^1];
                        var binName=parts.Length>1?parts[0]:fBinName;
                        var tableName=binName.Replace(".","$")+"$"+collectionName;
                        // An " as " alias in the last part overrides the derived table name. For
                        // example, "import b$c as t" reads collection "c" into table "t".
                        if(collectionName.Contains(" as ",StringComparison.OrdinalIgnoreCase))
                        {   var i=collectionName.IndexOf(" as ",StringComparison.OrdinalIgnoreCase);
                            tableName=collectionName[(i+" as ".Length)..];
                            collectionName=collectionName[..i];
                        }
                        Results.Text+=$"importing collection {collectionName} on {binName}\n";
                        var cmd=new SQLiteCommand(command,fDatabase);
                        // Dropping any existing table first makes a repeated import replace the
                        // old rows instead of adding to them.
                        cmd.CommandText=$"DROP TABLE IF EXISTS "+QuoteIdentifier(tableName);
                        cmd.ExecuteNonQuery();
                        var collection=fData.GetBin(binName,true).GetCollectionExtUnique<Object>(collectionName,"",true,80*1024,400*1024);
                        // The object id becomes the primary key, so a second object with the same
                        // id in one import fails its INSERT.
                        var tableDef=new List<string>() {"id BLOB PRIMARY KEY"};
                        // Schema entries with an empty name are skipped here and in the two loops
                        // below. That same filter keeps column order, placeholder order and
                        // parameter order aligned.
                        foreach(var entry in collection.Schema)
                        {   if(entry.Value.name.Length>0)
                            {   tableDef.Add(QuoteIdentifier(entry.Value.name)+" "+WorldTypeToSQLiteType(entry.Value.type));
                            }
                        }
                        cmd.CommandText=$"CREATE TABLE {QuoteIdentifier(tableName)} ({string.Join(",",tableDef)})";
                        cmd.ExecuteNonQuery();
                        // Worked example: with two named fields the list becomes "$id,$p0,$p1",
                        // matching the id column followed by the schema columns.
                        var cmdPlaceholders="$id";
                        var placeholderIndex=0;
                        foreach(var entry in collection.Schema)
                        {   if(entry.Value.name.Length>0)
                            {   cmdPlaceholders+=",$p"+placeholderIndex;
                                placeholderIndex++;
                            }
                        }
                        // Inserts are batched in a transaction that is committed and reopened at
                        // each frame commit, not once per row.
                        var transaction=fDatabase.BeginTransaction();
                        // The INSERT names no columns, so it relies on the positional order set by
                        // CREATE TABLE: id first, then the named schema fields in order.
                        cmd.CommandText=$"INSERT INTO {QuoteIdentifier(tableName)} VALUES({cmdPlaceholders})";
                        var idParam=cmd.CreateParameter();
                        idParam.ParameterName="$id";
                        cmd.Parameters.Add(idParam);
                        var parameterIndex=0;
                        foreach(var entry in collection.Schema)
                        {   if(entry.Value.name.Length>0)
                            {   var par=cmd.CreateParameter();
                                par.ParameterName="$p"+parameterIndex;
                                parameterIndex++;
                                // Parameter values are reset for each object, so a field not
                                // reported for an object stays NULL, as does a parameter whose
                                // type could not be registered.
                                RegisterParameter(collection,entry.Value.type,entry.Value.name,par);
                                cmd.Parameters.Add(par);
                            }
                        }
                        // Prepared once, the same command with its bound parameter objects is
                        // executed for every row of this import.
                        cmd.Prepare();
                        var id=Guid.Empty;
                        int cnt=0;
                        // A row is written only when the next object starts or a frame commits.
                        // The field callbacks that arrive in between fill the parameters of the
                        // current object, so the previous object's row is flushed here first.
                        collection.OnObject
                            +=(aCollection,aID,aClassname)=>
                            {   if(id!=Guid.Empty)
                                {   cmd.ExecuteNonQuery();
                                }
                                // Clearing every parameter, including $id, stops values from the
                                // previous object leaking into the next one.
                                foreach(SQLiteParameter par in cmd.Parameters) par.Value=null;
                                id=aID;
                                idParam.Value=id;
                                cnt++;
                                return(null);
                            };
                        // Resetting id after the commit stops the same pending row from being
                        // written again by the next OnObject or by the final flush.
                        collection.OnFrameCommit
                            +=(aCollection)=>
                            {   if(id!=Guid.Empty)
                                {   cmd.ExecuteNonQuery();
                                    transaction.Commit();
                                    transaction.Dispose();
                                    id=Guid.Empty;
                                    transaction=fDatabase.BeginTransaction();
                                }
                            };
                        // After Inquire returns, a row still pending is written and committed
                        // below; cnt counts every object reported, including that last one.
                        collection.Inquire("",Double.NaN,double.NaN,0);
                        if(id!=Guid.Empty)
                        {   cmd.ExecuteNonQuery();
                            transaction.Commit();
                        }
                        Results.Text+=$": done adding {cnt} records\n";
                    }
                    else
                    if(    command.StartsWith("select ",StringComparison.OrdinalIgnoreCase)
                        || command.StartsWith("Delete ",StringComparison.OrdinalIgnoreCase)
                        || command.StartsWith("update ",StringComparison.OrdinalIgnoreCase))
                    {   Results.Text+=$"' {DateTime.Now}: {command}\n";
                        try
                        {   var resColumnNames="";
                            // The command is split at every "|". The first part is the SQL, and a
                            // second part, if present, is used as an output file path instead of
                            // Results.
                            var dataParts=command.Split("|");
                            command=dataParts[0];
                            Stream dataOut;
                            if(dataParts.Length>1)
                            {   dataOut=new FileStream(dataParts[1],FileMode.Create);
                            }
                            else
                            {   dataOut=new MemoryStream();
                            }
                            var textOut=new StreamWriter(dataOut);
                            using var sqlCmd=new SQLiteCommand(command,fDatabase);
                            using var reader=sqlCmd.ExecuteReader();
                            // HasRows is false for DELETE and UPDATE, and for a SELECT with no
                            // matches. RecordsAffected then reports how many rows the statement
                            // changed.
                            if(reader.HasRows)
                            {   resColumnNames="";
                                // The first output line lists the column names, separated by
                                // semicolons like the value lines below.
                                for(int i=0;i<reader.FieldCount;i++)
                                {   if(i>0) resColumnNames+=";";
                                    resColumnNames+=reader.GetName(i);
                                }
                                textOut.WriteLine(resColumnNames);
                                while(reader.Read())
                                {   resColumnNames="";
                                    for(int i=0;i<reader.FieldCount;i++)
                                    {   if(i>0) resColumnNames+=";";
                                        // SQL NULL prints as "null". Non-null values print by .NET
                                        // type, a column named "id" of another type is read as a
                                        // Guid, and anything else prints "##".
                                        if(reader.IsDBNull(i))
                                        {   resColumnNames+="null";
                                        }
                                        else
                                        {   var t=reader.GetFieldType(i);
                                            if(t==typeof(int) || t==typeof(uint))
                                            {   resColumnNames+=$"{reader.GetInt32(i)}";
                                            }
                                            else
                                            if(t==typeof(long) || t==typeof(ulong))
                                            {   resColumnNames+=$"{reader.GetInt64(i)}";
                                            }
                                            else
                                            if(t==typeof(double))
                                            {   resColumnNames+=$"{reader.GetDouble(i)}";
                                            }
                                            else
                                            if(t==typeof(float))
                                            {   resColumnNames+=$"{reader.GetFloat(i)}";
                                            }
                                            else
                                            if(t==typeof(string))
                                            {   resColumnNames+=reader.GetString(i);
                                            }
                                            else
                                            if(t==typeof(Guid))
                                            {   resColumnNames+=$"{reader.GetGuid(i)}";
                                            }
                                            else
                                            if(t==typeof(bool))
                                            {   resColumnNames+=$"{reader.GetBoolean(i)}";
                                            }
                                            else
                                            if(reader.GetName(i).Equals("id"))
                                            {   resColumnNames+=$"{reader.GetGuid(i)}";
                                            }
                                            else
                                            {   resColumnNames+="##";
                                            }
                                        }
                                    }
                                    textOut.WriteLine(resColumnNames);
                                }
                                textOut.Flush();
                                // Only memory output is copied into Results; with a "|" path the
                                // rows go to the file only. Closing the writer closes that file.
                                if(textOut.BaseStream is MemoryStream memStream)
                                {   memStream.Position=0;
                                    using var x=new StreamReader(memStream);
                                    Results.Text+=x.ReadToEnd();
                                }
                                textOut.Close();
                            }
                            else
                            {   Results.Text+=$">> returned no rows (rows affected: {reader.RecordsAffected})\n";
                            }
                        }
                        catch(Exception xx)
                        {   Results.Text+=$"## exception:{xx}\n";
                        }
                    }
                    else
                    if(command.StartsWith("list ",StringComparison.OrdinalIgnoreCase))
                    {   var what=command["list ".Length..].Trim();
                        // Tables whose names start with "sqlite_" are SQLite's internal ones and
                        // are left out of the list.
                        if(what.Equals("tables",StringComparison.OrdinalIgnoreCase))
                        {   using var c=new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';",fDatabase);
                            using var r=c.ExecuteReader();
                            while(r.Read())
                            {   Results.Text+="table: "+r.GetString(0)+"\n";
                            }
                        }
                        else
                        {    Results.Text+="## cannot list "+what+" (supported: tables)\n";
                        }
                    }
                    else
                    if(command.Equals("clear"))
                    {   Results.Text="";
                    }
                    else
                    if(command.Equals("?"))
                    {   Results.Text+=HelpText;
                    }
                    else
                    {   Results.Text+="## could not parse: "+command+"\n";
                    }
                    // Runs after every recognised or unrecognised command, so the newest output
                    // stays in view.
                    ResultScrollViewer.ScrollToEnd();
                }
            }
            catch(Exception xx)
            {   Results.Text+="\n## exception processing command: "+xx.Message+"\n";
            }
        }

        /// <summary>
        /// Doubling embedded quotes keeps a name as a single identifier. For example, my"tbl
        /// becomes "my""tbl".
        /// </summary>
        private static string QuoteIdentifier(string aName)
        {   return "\""+aName.Replace("\"","\"\"")+"\"";
        }

        /// <summary>
        /// The type match ignores case. Guids are stored as text; unknown types get BLOB.
        /// </summary>
        private static string WorldTypeToSQLiteType(string aWorldType)
        {   return aWorldType.ToLower() switch
            {   "double" => "REAL",
                "uint32" => "INTEGER",
                "uint64" => "INTEGER",
                "int32" => "INTEGER",
                "int64" => "INTEGER",
                "bool" => "INTEGER",
                "single" => "REAL",
                "string" => "TEXT",
                "guid" => "TEXT",
                _ => "BLOB",
            };
        }

        /// <summary>
        /// Each callback keeps a reference to its own parameter object, so a value reported for a
        /// field is bound at the next execution of the INSERT. The type names match those of
        /// WorldTypeToSQLiteType, and a Guid is stored as its string to fit that method's TEXT
        /// column.
        /// </summary>
        private void RegisterParameter(SELLEVEX.TWDCollectionExt<Object> aCollection,string aFieldType,string aFieldName,SQLiteParameter aParameter)
        {   switch(aFieldType.ToLower())
            {   case "double":  aCollection.Register_field_double(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "int32":   aCollection.Register_field_int32(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "int64":   aCollection.Register_field_int64(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "uint32":  aCollection.Register_field_uint32(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "uint64":  aCollection.Register_field_uint64(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "bool":    aCollection.Register_field_bool(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "string":  aCollection.Register_field_string(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "single":  aCollection.Register_field_single(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value; });break;
                case "guid":    aCollection.Register_field_guid(aFieldName,(id,obj,key,timestamp,value) => { aParameter.Value=value.ToString(); });break;
                // An unsupported type is only reported in Results, and the import goes on without
                // filling that column.
                default:        Results.Text+=$"## could not register field {aFieldName} of type {aFieldType}\n";break;
            }
        }
    }
}
