using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using SharepointOnlineExample;
using Xunit;

namespace SharepointOnline.Tests
{
    public class DestinationTests : SiteTest
    {
        /// <summary>
        /// Server, user and list are fixed; the password can be overridden so a test can pass an
        /// empty one.
        /// </summary>
        static (int Code, string Output, string Error) Import(string operationType, string csvFile, string password = "secret") =>
            Run("import", Server, "alice@contoso.com", password, "Tasks", operationType, csvFile);

        /// <summary>
        /// Every call overwrites the same rows.csv in this test's folder.
        /// </summary>
        string Csv(string text)
        {
            string path = Path.Combine(folder, "rows.csv");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void InputColumnsMapToTheListColumns()
        {
            // Settings in order: Server, User, Password, List name, OperationType.
            var destination = Program.Provide(new SharepointOnlineDestination.SharepointOnlineDestination(), new[] { Server, "alice@contoso.com", "secret", "Tasks", "Insert-Update" });
            IDTSInput100 input = Program.Attach(destination, Program.UpstreamOutput("Title,Assigned To,Due"));
            Assert.Equal(DTSValidationStatus.VS_ISVALID, destination.Validate());

            var external = input.ExternalMetadataColumnCollection.ToDictionary(c => c.Name, c => c.ID);
            // External columns list the list's columns in list order, whatever the upstream holds.
            Assert.Equal(new[] { "ID", "Title", "Hours", "Priority", "Done", "Due Date", "Assigned To", "Reviewers", "Link", "Category", "Tags" }, external.Keys);
            // Input columns map by name; Due matches no list column, so it maps to 0.
            Assert.Equal(new[] { external["Title"], external["Assigned To"], 0 }, input.InputColumnCollection.Select(c => c.ExternalMetadataColumnID));

            // a list column renamed keeps its name through a refresh, and maps the input column of that name
            input.ExternalMetadataColumnCollection.Single(c => c.Name == "Due Date").Name = "Due";
            // Index 2 is Password; changing it before validating again is how this test brings
            // about the refresh.
            destination.ComponentMetaData.CustomPropertyCollection[2].Value = "secret2";
            Assert.Equal(DTSValidationStatus.VS_ISVALID, destination.Validate());
            // The last input column is Due, from the header order.
            Assert.Equal(input.ExternalMetadataColumnCollection.Single(c => c.Name == "Due").ID, input.InputColumnCollection.Last().ExternalMetadataColumnID);
        }

        [Fact]
        public void InputReadsItsOwnBufferColumns()
        {
            var destination = Program.Provide(new SharepointOnlineDestination.SharepointOnlineDestination(), new[] { Server, "alice@contoso.com", "secret", "Tasks", "Insert-Update" });
            IDTSOutput100 upstream = Program.UpstreamOutput("Colour,Title");
            IDTSInput100 input = Program.Attach(destination, upstream);
            Assert.Equal(DTSValidationStatus.VS_ISVALID, destination.Validate());

            // the designer leaves Colour out of the input; the buffer still holds it, before Title
            input.InputColumnCollection.RemoveAll();
            // Only Title, upstream column 1, becomes an input column and is tied to the Title list
            // column; Colour stays only in the buffer, at index 0.
            destination.SetUsageType(input.ID, input.GetVirtualInput(), upstream.OutputColumnCollection[1].LineageID, DTSUsageType.UT_READONLY).ExternalMetadataColumnID =
                input.ExternalMetadataColumnCollection.Single(c => c.Name == "Title").ID;
            PipelineBuffer buffer = new PipelineBuffer(2);
            buffer.Rows.Add(new object[] { "Green", "Water plants" });
            destination.PreExecute();
            destination.ProcessInput(input.ID, buffer);

            // The new item gets ID 4 and only Title is filled, so the Colour value is never
            // written.
            Assert.Equal("4,Water plants,,,,,,,,,", Export()[4]);
        }

        [Fact]
        public void ImportInsertsNewItems()
        {
            // Exit code 0, the row count on output and nothing on error.
            Assert.Equal((0, "2 rows sent\n", ""), Import("Insert-Update", Sample("insert.csv")));

            Assert.Equal(new[]
            {
                "4,Plan sprint,3.5,2,True,2026-03-01T10:00:00,Bob Jones:9,Carol White:12,https://contoso.example/plan:D:Sprint plan,,",
                "5,Call Dave,1,1,False,2026-03-02T09:30:00,dave@contoso.com:13,,,,"
            }, Export().Skip(4));
        }

        [Fact]
        public void ImportUpdatesTheItemOfTheID()
        {
            string[] before = Export();
            Assert.Equal(0, Import("Insert-Update", Sample("update.csv")).Code);

            string[] after = Export();
            Assert.Equal("2,Review code again,4,2,True,2026-02-01T17:00:00,Bob Jones:9,Alice Smith:7,https://contoso.example/pr/42:D:Pull request,Work:1,Code", after[2]);
            // Every line except item 2 is unchanged.
            Assert.Equal(before.Where((line, i) => i != 2), after.Where((line, i) => i != 2));
        }

        [Fact]
        public void ImportDeletesTheItemsOfTheIDs()
        {
            Assert.Equal(0, Import("Delete", Sample("delete.csv")).Code);
            // An unknown ID 99 and a row without an ID still finish with exit code 0.
            Assert.Equal(0, Import("Delete", Csv("ID,Title\n99,Unknown\n,No ID\n")).Code);

            // Only items 1 and 2 remain.
            Assert.Equal(new[] { "1", "2" }, Export().Skip(1).Select(line => line.Split(',')[0]));
        }

        [Fact]
        public void UnknownIDInsertsAndUnknownColumnIsIgnored()
        {
            // ID 99 matches no item, so a new item is inserted; the user cell is resolved to a
            // site user, and the text after its colon is not kept.
            Assert.Equal(0, Import("Insert-Update", Csv("ID,Title,Assigned To,Colour\n99,Water plants,carol@contoso.com:anything,Green\n")).Code);

            Assert.Equal("4,Water plants,,,,,Carol White:12,,,,", Export()[4]);
            // A cell with no matching list column does not reach the site file.
            Assert.DoesNotContain("Colour", File.ReadAllText(SiteFile));
        }

        [Fact]
        public void UrlWithoutDescriptionIsInserted()
        {
            Assert.Equal(0, Import("Insert-Update", Csv("Title,Link\nWater plants,https://contoso.example/water\n")).Code);

            // A link without a description is exported with an empty part after ":D:".
            Assert.Equal("4,Water plants,,,,,,,https://contoso.example/water:D:,,", Export()[4]);
        }

        [Fact]
        public void FieldsOfOneTitleGetTheirOwnColumns()
        {
            File.WriteAllText(SiteFile, MeetingsSite);

            // The header suffix names the second Note field by its internal name, so only that
            // field is updated.
            Assert.Equal(0, Run("import", Server, "alice@contoso.com", "secret", "Meetings", "Insert-Update", Csv("ID,Note (Note0)\n1,changed\n")).Code);
            Assert.Equal("1,first,changed", Export("No", "Meetings")[1]);
        }

        [Fact]
        public void QuotedCellSpansLines()
        {
            // CRLF records and a quoted cell holding a line feed give exactly one row.
            Assert.Equal((0, "1 rows sent\n", ""), Import("Insert-Update", Csv("Title,Hours\r\n\"Two\nlines\",2\r\n")));

            // On export the line feed is written back inside quotes.
            Assert.EndsWith("\n4,\"Two\nlines\",2,,,,,,,,", string.Join("\n", Export()));
        }

        [Fact]
        public void EmptyPasswordIsBrokenAndWritesNothing()
        {
            string site = File.ReadAllText(SiteFile);

            // An empty password is broken before any row is sent: exit 1, no output.
            Assert.Equal((1, "", "VS_ISBROKEN\n"), Import("Delete", Sample("delete.csv"), ""));
            // The site file is unchanged, byte for byte.
            Assert.Equal(site, File.ReadAllText(SiteFile));
        }
    }
}
