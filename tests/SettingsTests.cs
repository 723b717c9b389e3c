/*
 * Checks what each component does when first added to a data flow: the number of inputs or
 * outputs, the names and default values of its five custom properties, and whether validation
 * passes. Each test starts from a site holding one Tasks list with a single Title field, so a
 * valid component ends up with exactly one column. Provide is called a second time on the same
 * component to replace the defaults with working settings.
 */
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using SharepointOnlineExample;
using Xunit;

namespace SharepointOnline.Tests
{
    // the first job of each component: be added to a data flow and have its settings checked
    public class SettingsTests : SiteTest
    {
        /// <summary>
        /// Replaces the copied sample site, so the metadata holds only the Title column.
        /// </summary>
        public SettingsTests()
        {
            File.WriteAllText(SiteFile, "{ \"Users\": [], \"Lists\": [ { \"Title\": \"Tasks\", \"Items\": [], \"Fields\": [ { \"InternalName\": \"Title\", \"Title\": \"Title\", \"TypeAsString\": \"Text\" } ] } ] }");
        }

        /// <summary>
        /// Returns property names or values in collection order.
        /// </summary>
        static string[] Properties(IDTSComponentMetaData100 metaData, bool values) =>
            metaData.CustomPropertyCollection.Select(p => values ? (string)p.Value : p.Name).ToArray();

        [Fact]
        public void DestinationGetsOneInputAndFiveSettingsThatValidate()
        {
            // An empty settings array keeps every default value.
            var destination = Program.Provide(new SharepointOnlineDestination.SharepointOnlineDestination(), new string[0]);

            Assert.Equal(1, destination.ComponentMetaData.InputCollection.Count);
            Assert.Equal(new[] { "Server", "User", "Password", "List name", "OperationType" }, Properties(destination.ComponentMetaData, false));
            Assert.Equal(new[] { "https://<mysite>@sharepoint.com", "<user>@<my site>.microsoft.com", "<Password>", "<List>", "Insert-Update || Delete" }, Properties(destination.ComponentMetaData, true));
            // The default values do not validate.
            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, destination.Validate());

            // Calling Provide again replaces the metadata and sets working values.
            Program.Provide(destination, new[] { Server, "alice@contoso.com", "secret", "Tasks", "Insert-Update" });
            Assert.Equal(DTSValidationStatus.VS_ISVALID, destination.Validate());
            Assert.Equal("Title", destination.ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Single().Name);
        }

        [Fact]
        public void SourceGetsOneOutputAndFiveSettingsThatValidate()
        {
            var source = Program.Provide(new SharepointOnlineSource.SharepointOnlineSource(), new string[0]);

            Assert.Equal(1, source.ComponentMetaData.OutputCollection.Count);
            Assert.Equal(new[] { "Server", "User", "Password", "List name", "ReadOnly Columns" }, Properties(source.ComponentMetaData, false));
            Assert.Equal(new[] { "https://<mysite>@sharepoint.com", "<user>@<my site>.microsoft.com", "<Password>", "<List>", "No" }, Properties(source.ComponentMetaData, true));
            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, source.Validate());

            Program.Provide(source, new[] { Server, "alice@contoso.com", "secret", "Tasks", "No" });
            Assert.Equal(DTSValidationStatus.VS_ISVALID, source.Validate());
            Assert.Equal("Title", source.ComponentMetaData.OutputCollection[0].OutputColumnCollection.Single().Name);
        }

        /// <summary>
        /// Each row breaks exactly one setting: the server host, the user's domain, an empty
        /// password or list name, or a ReadOnly Columns value other than Yes or No.
        /// </summary>
        [Theory]
        [InlineData("https://contoso.example.com", "alice@contoso.com", "secret", "Tasks", "No")]
        [InlineData("https://contoso.sharepoint.org", "alice@contoso.com", "secret", "Tasks", "No")]
        [InlineData(Server, "alice", "secret", "Tasks", "No")]
        [InlineData(Server, "alice@contoso", "secret", "Tasks", "No")]
        [InlineData(Server, "alice@contoso.com", "", "Tasks", "No")]
        [InlineData(Server, "alice@contoso.com", "secret", "", "No")]
        [InlineData(Server, "alice@contoso.com", "secret", "Tasks", "Maybe")]
        public void BadSettingsAreBroken(string server, string user, string password, string listName, string readOnlyColumns)
        {
            var source = Program.Provide(new SharepointOnlineSource.SharepointOnlineSource(), new[] { server, user, password, listName, readOnlyColumns });
            // The destination gets Insert-Update in place of the fifth value, so only the first
            // four settings apply to it.
            var destination = Program.Provide(new SharepointOnlineDestination.SharepointOnlineDestination(), new[] { server, user, password, listName, "Insert-Update" });

            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, source.Validate());
            // For the Maybe row the destination's settings are all good, so it validates.
            Assert.Equal(readOnlyColumns == "No" ? DTSValidationStatus.VS_ISBROKEN : DTSValidationStatus.VS_ISVALID, destination.Validate());
        }
    }
}
