/*
 * Tests the source by exporting the sample site's Tasks list and by reading metadata and buffers
 * directly. Export output is compared as CSV lines, with users written as name and ID, multiple
 * values joined by '|' and links as URL, ":D:" and description. Further tests check column data
 * types, that renames survive a metadata refresh, how two fields with one title are named, and
 * that failures write nothing to output.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using SharepointOnlineExample;
using Xunit;

namespace SharepointOnline.Tests
{
    public class SourceTests : SiteTest
    {
        // never the hidden Content Type ID, nor Attachments; read-only Created and Created By only on "Yes"
        [Theory]
        [InlineData("No", "ID,Title,Hours,Priority,Done,Due Date,Assigned To,Reviewers,Link,Category,Tags")]
        [InlineData("Yes", "ID,Title,Hours,Priority,Done,Due Date,Assigned To,Reviewers,Link,Category,Tags,Created,Created By")]
        public void ExportReadsTheListColumns(string readOnlyColumns, string header)
        {
            Assert.Equal(header, Export(readOnlyColumns)[0]);
        }

        [Fact]
        public void ExportFlattensEveryItem()
        {
            // Missing values are empty cells; read-only columns come last because "Yes" is set.
            Assert.Equal(new[]
            {
                "1,Write spec,2.5,1,True,2026-01-15T09:00:00,Alice Smith:7,Bob Jones:9|Carol White:12,https://contoso.example/spec:D:Spec,Work:1,Docs|Urgent,2026-01-02T08:30:00,Alice Smith:7",
                "2,Review code,4,2,False,2026-02-01T17:00:00,Bob Jones:9,Alice Smith:7,https://contoso.example/pr/42:D:Pull request,Work:1,Code,2026-01-05T10:00:00,Bob Jones:9",
                "3,Buy milk,,3,False,,Carol White:12,,,Home:2,,2026-01-06T18:45:00,Carol White:12"
            }, Export("Yes").Skip(1));
        }

        [Fact]
        public void ColumnTypesFollowTheFieldTypes()
        {
            var source = Program.Provide(new SharepointOnlineSource.SharepointOnlineSource(), new[] { Server, "alice@contoso.com", "secret", "Tasks", "Yes" });
            Assert.Equal(DTSValidationStatus.VS_ISVALID, source.Validate());

            // Keyed by column name, so each type check reads one list column.
            var columns = source.ComponentMetaData.OutputCollection[0].ExternalMetadataColumnCollection.ToDictionary(c => c.Name);
            Assert.Equal(DataType.DT_I4, columns["ID"].DataType);
            Assert.Equal(DataType.DT_I4, columns["Priority"].DataType);
            Assert.Equal(DataType.DT_R8, columns["Hours"].DataType);
            Assert.Equal(DataType.DT_BOOL, columns["Done"].DataType);
            Assert.Equal(DataType.DT_DBTIMESTAMP, columns["Created"].DataType);
            // Every other column, including users, links and multiple values, is text of length
            // 4000.
            Assert.All(new[] { "Title", "Assigned To", "Reviewers", "Link", "Category", "Tags", "Created By" }, name =>
            {
                Assert.Equal(DataType.DT_WSTR, columns[name].DataType);
                Assert.Equal(4000, columns[name].Length);
            });
        }

        [Fact]
        public void RefreshKeepsColumnNamesAndValues()
        {
            var source = Program.Provide(new SharepointOnlineSource.SharepointOnlineSource(), new[] { Server, "alice@contoso.com", "secret", "Tasks", "Yes" });
            Assert.Equal(DTSValidationStatus.VS_ISVALID, source.Validate());
            IDTSOutput100 output = source.ComponentMetaData.OutputCollection[0];
            // Renames an output column, then changes the password so the next Validate refreshes
            // the metadata.
            output.OutputColumnCollection.Single(c => c.Name == "Due Date").Name = "Due";
            source.ComponentMetaData.CustomPropertyCollection[2].Value = "secret2";
            Assert.Equal(DTSValidationStatus.VS_ISVALID, source.Validate());

            PipelineBuffer buffer = new PipelineBuffer(output.OutputColumnCollection.Count);
            source.PreExecute();
            source.PrimeOutput(1, new[] { output.ID }, new[] { buffer });
            // Pairs columns with the first row's cells by position.
            var first = output.OutputColumnCollection.Zip(buffer.Rows[0]).ToDictionary(p => p.First.Name, p => p.Second);
            // The renamed column still holds the date value as a DateTime, not as text.
            Assert.Equal(new DateTime(2026, 1, 15, 9, 0, 0), first["Due"]);
            Assert.Equal("Alice Smith:7", first["Created By"]);
        }

        [Fact]
        public void FieldsOfOneTitleGetTheirOwnColumns()
        {
            File.WriteAllText(SiteFile, MeetingsSite);

            // Two fields with one title are told apart by their internal names in parentheses.
            Assert.Equal(new[] { "ID,Note (Note),Note (Note0)", "1,first,second" }, Export("No", "Meetings"));
        }

        [Theory]
        [InlineData("https://contoso.sharepoint.com", "Notes", "List 'Notes' does not exist")]
        [InlineData("https://fabrikam.sharepoint.com", "Tasks", "fabrikam.sharepoint.com.json")]
        [InlineData("https://contoso.example.com", "Tasks", "VS_ISBROKEN")]
        public void ExportFailsWithoutReading(string server, string listName, string message)
        {
            var result = Run("export", server, "alice@contoso.com", "secret", listName, "No");

            Assert.Equal(1, result.Code);
            // A failure writes nothing to standard output.
            Assert.Equal("", result.Output);
            Assert.Contains(message, result.Error);
        }
    }
}
