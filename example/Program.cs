// The host's part of an SSIS data flow, and no more: it loads the two components as the SSIS host
// would, on the stand-in metadata of stubs/, and moves rows between them and CSV text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace SharepointOnlineExample
{
    /// <summary>
    /// Runs the source or the destination through the same call order an SSIS host uses, and turns
    /// the rows into CSV text on the way out or reads them from CSV text on the way in.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

        // export <Server> <User> <Password> <List name> <ReadOnly Columns>
        // import <Server> <User> <Password> <List name> <OperationType> <csv file>
        public static int Run(string[] args, TextWriter output, TextWriter error)
        {
            // Any exception from the components or the file read is caught below, so a caller
            // always gets an exit code instead of a throw.
            try
            {
                // The argument count must match exactly; the five values after the verb become the
                // source's custom properties in collection order.
                if (args.Length == 6 && args[0] == "export")
                    return Export(args.Skip(1).ToArray(), output, error);
                // Only the five settings go to Provide; the seventh argument is a path read whole
                // and split into records, and a missing file throws and ends in exit code 1.
                if (args.Length == 7 && args[0] == "import")
                    return Import(args.Skip(1).Take(5).ToArray(), CsvRecords(File.ReadAllText(args[6])), output, error);
                // Reached for any other verb or argument count.
                error.WriteLine("usage: export <Server> <User> <Password> <List name> <ReadOnly Columns>");
                error.WriteLine("       import <Server> <User> <Password> <List name> <OperationType> <csv file>");
            }
            catch (Exception ex)
            {
                // Only the message is written, not the stack.
                error.WriteLine(ex.Message);
            }
            // Shared by the usage path and the exception path.
            return 1;
        }

        // makes the metadata, adds the component to the data flow and sets its custom properties in order
        public static T Provide<T>(T component, string[] properties) where T : PipelineComponent
        {
            // A fresh metadata object replaces any earlier one, so calling Provide twice on one
            // component starts over from the defaults.
            component.ComponentMetaData = new IDTSComponentMetaData100();
            // Must run before the loop, which relies on it having added the custom properties.
            component.ProvideComponentProperties();
            // Values are matched by position, so the array must follow the collection order; a
            // shorter array leaves the remaining properties at their defaults.
            for (int i = 0; i < properties.Length; i++)
                component.ComponentMetaData.CustomPropertyCollection[i].Value = properties[i];
            return component;
        }

        // an upstream output with one DT_WSTR column per name of the CSV header
        public static IDTSOutput100 UpstreamOutput(string header)
        {
            IDTSOutput100 upstream = new IDTSOutput100 { Name = "CSV" };
            foreach (string name in ParseCsvLine(header))
            {
                // Every column is DT_WSTR with length 4000, whatever the cells hold; an empty
                // header cell gives a null name.
                IDTSOutputColumn100 column = upstream.OutputColumnCollection.New();
                column.Name = name;
                column.SetDataTypeProperties(DataType.DT_WSTR, 4000, 0, 0, 0);
            }
            return upstream;
        }

        // attaches the destination's input to the upstream output, as the designer does
        public static IDTSInput100 Attach(SharepointOnlineDestination.SharepointOnlineDestination destination, IDTSOutput100 upstream)
        {
            // The destination has exactly one input at index 0 once its properties are provided.
            IDTSInput100 input = destination.ComponentMetaData.InputCollection[0];
            input.AttachedOutput = upstream;
            // Sets AttachedOutput first, because the notification is meant to find the upstream
            // output already linked.
            destination.OnInputPathAttached(input.ID);
            return input;
        }

        static int Export(string[] properties, TextWriter output, TextWriter error)
        {
            SharepointOnlineSource.SharepointOnlineSource source = Provide(new SharepointOnlineSource.SharepointOnlineSource(), properties);
            // Nothing is read unless validation passes; the status name, for example VS_ISBROKEN,
            // is the whole error text.
            DTSValidationStatus status = source.Validate();
            if (status != DTSValidationStatus.VS_ISVALID)
            {
                error.WriteLine(status);
                return 1;
            }
            IDTSOutput100 sourceOutput = source.ComponentMetaData.OutputCollection[0];
            // One buffer column per output column, in output column order.
            PipelineBuffer buffer = new PipelineBuffer(sourceOutput.OutputColumnCollection.Count);
            source.PreExecute();
            // Rows are only collected here; the header and rows are written after PostExecute, so
            // a failure partway through writes no CSV at all.
            source.PrimeOutput(1, new[] { sourceOutput.ID }, new[] { buffer });
            source.PostExecute();
            output.WriteLine(string.Join(",", sourceOutput.OutputColumnCollection.Select(c => ToCsv(c.Name))));
            foreach (object[] row in buffer.Rows)
                output.WriteLine(string.Join(",", row.Select(ToCsv)));
            return 0;
        }

        static int Import(string[] properties, string[] lines, TextWriter output, TextWriter error)
        {
            // The upstream has to exist before the destination so Attach can link it.
            IDTSOutput100 upstream = UpstreamOutput(lines[0]);
            SharepointOnlineDestination.SharepointOnlineDestination destination = Provide(new SharepointOnlineDestination.SharepointOnlineDestination(), properties);
            IDTSInput100 input = Attach(destination, upstream);
            DTSValidationStatus status = destination.Validate();
            if (status != DTSValidationStatus.VS_ISVALID)
            {
                error.WriteLine(status);
                return 1;
            }
            // Width follows the upstream columns, not the input columns, so each cell sits at its
            // header position even when the input uses fewer columns.
            PipelineBuffer buffer = new PipelineBuffer(upstream.OutputColumnCollection.Count);
            // Blank records are skipped, such as the empty one CsvRecords leaves after a final
            // newline; a row shorter than the header is added unchanged.
            foreach (string line in lines.Skip(1).Where(l => l != ""))
                buffer.Rows.Add(ParseCsvLine(line).ToArray<object>());
            destination.PreExecute();
            destination.ProcessInput(input.ID, buffer);
            destination.PostExecute();
            // Counts the rows in the buffer, for example "2 rows sent".
            output.WriteLine(buffer.Rows.Count + " rows sent");
            return 0;
        }

        static string ToCsv(object value)
        {
            // Dates use the sortable "s" form, such as 2000-01-02T03:04:05; other values use the
            // invariant culture, so 3.5 never becomes 3,5, and a null becomes an empty cell.
            string text = value is DateTime date ? date.ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
            // A cell is quoted only if it contains a comma, a quote or a line feed, with inner
            // quotes doubled: Two\nlines becomes "Two\nlines".
            return text != null && text.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        // the records of a CSV text; a quoted cell may hold line breaks
        static string[] CsvRecords(string text)
        {
            List<string> records = new List<string>();
            StringBuilder record = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                // A doubled quote toggles twice, so an escaped quote leaves the state unchanged.
                if (c == '"')
                    quoted = !quoted;
                // A line feed inside quotes stays in the record; outside quotes it ends the
                // record, and a trailing carriage return is dropped so CRLF text splits cleanly.
                if (c == '\n' && !quoted)
                {
                    records.Add(record.ToString().TrimEnd('\r'));
                    record.Clear();
                }
                else
                    record.Append(c);
            }
            // The final record is always added, so text ending in a newline gives a trailing empty
            // record.
            records.Add(record.ToString());
            return records.ToArray();
        }

        // the cells of one CSV record; an empty cell is a null
        static List<string> ParseCsvLine(string line)
        {
            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Inside quotes, "" stands for one quote; the index skips the second quote.
                if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    cell.Append(line[++i]);
                else if (line[i] == '"')
                    quoted = !quoted;
                else if (line[i] == ',' && !quoted)
                {
                    // Both a bare empty cell and a quoted "" become null: a,,b gives a, null, b.
                    cells.Add(cell.Length == 0 ? null : cell.ToString());
                    cell.Clear();
                }
                else
                    cell.Append(line[i]);
            }
            // The last cell is always added, so an empty line yields one null cell and a trailing
            // comma yields a trailing null.
            cells.Add(cell.Length == 0 ? null : cell.ToString());
            return cells;
        }
    }
}
