using System;
using System.IO;
using SharepointOnlineExample;
using Xunit;

// the tests share SHAREPOINT_STUB_DIR, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharepointOnline.Tests
{
    // each test works on its own copy of the example's sample site
    public abstract class SiteTest : IDisposable
    {
        /// <summary>
        /// Its host name matches the name of SiteFile.
        /// </summary>
        protected const string Server = "https://contoso.sharepoint.com";

        // a list with two fields of one title
        protected const string MeetingsSite = "{ \"Users\": [], \"Lists\": [ { \"Title\": \"Meetings\", \"Fields\": [ { \"InternalName\": \"ID\", \"Title\": \"ID\", \"TypeAsString\": \"Counter\", \"ReadOnlyField\": true }, "
            + "{ \"InternalName\": \"Note\", \"Title\": \"Note\", \"TypeAsString\": \"Text\" }, { \"InternalName\": \"Note0\", \"Title\": \"Note\", \"TypeAsString\": \"Note\" } ], "
            + "\"Items\": [ { \"ID\": 1, \"Note\": \"first\", \"Note0\": \"second\" } ] } ] }";

        /// <summary>
        /// A new folder for every test, since each test runs on a new instance; Dispose deletes it.
        /// </summary>
        protected readonly string folder = Directory.CreateTempSubdirectory().FullName;

        protected SiteTest()
        {
            // A copy, so tests can change the site without touching the sample.
            File.Copy(Sample("contoso.sharepoint.com.json"), SiteFile);
            // The environment variable is process-wide, which is why tests run one at a time.
            Environment.SetEnvironmentVariable("SHAREPOINT_STUB_DIR", folder);
        }

        protected string SiteFile => Path.Combine(folder, "contoso.sharepoint.com.json");

        protected static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "sites", name);

        // runs the example as its command line does: exit code, standard output, standard error
        protected static (int Code, string Output, string Error) Run(params string[] args)
        {
            // Line feeds on every platform, so the expected output strings match exactly.
            StringWriter output = new StringWriter { NewLine = "\n" }, error = new StringWriter { NewLine = "\n" };
            int code = Program.Run(args, output, error);
            return (code, output.ToString(), error.ToString());
        }

        protected static string[] Export(string readOnlyColumns = "No", string listName = "Tasks")
        {
            var result = Run("export", Server, "alice@contoso.com", "secret", listName, readOnlyColumns);
            Assert.Equal(0, result.Code);
            // The trailing line feed is trimmed so there is no empty last entry; a quoted cell
            // with a line break spans two entries.
            return result.Output.TrimEnd('\n').Split('\n');
        }

        public void Dispose() => Directory.Delete(folder, true);
    }
}
