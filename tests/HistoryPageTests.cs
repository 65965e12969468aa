/*
 * Starts the site once for all the tests in the class, then asks for HistoryPage.aspx with the
 * query keys ID, WF, TSK and HST and reads the returned HTML with regular expressions. Site
 * launches start.sh on a free loopback port with a fresh temporary SITE_ROOT. It polls until the
 * page answers, and xUnit hands the same instance to each HistoryPageTests object through
 * IClassFixture. The tests compare the page's labelled values and the rows of its Tasks and
 * Workflow History tables with fixed expected strings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace fenlaRix.WFHistory.Tests
{
    //Starts the site with the README's start script on a free port, and stops it when the tests are done
    public class Site : IDisposable
    {
        private readonly Process process;
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// The temporary folder is handed to the script as SITE_ROOT, and Dispose deletes it with
        /// everything under it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();

        public Site()
        {
            // Binding to port 0 lets the system pick a free port, and the listener is stopped at
            // once so that the site can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/_layouts/DSHIFTWFHistory/");

            string repo = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until start.sh is found; the trailing '/' is
            // trimmed first, so GetDirectoryName drops a whole folder each time rather than just
            // the slash.
            while (!File.Exists(Path.Combine(repo, "start.sh")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(repo, "start.sh"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["PORT"] = port.ToString();
            start.Environment["SITE_ROOT"] = root;
            process = Process.Start(start);
            // The handlers run on other threads, so the lines are appended under a lock; the text
            // is read only to explain a failed start.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Polls every 500 ms until the page gives a 2xx answer; while nothing listens yet,
            // .Result wraps the connection error in an AggregateException.
            for (Stopwatch waited = Stopwatch.StartNew(); ; Thread.Sleep(500))
            {
                try
                {
                    if (client.GetAsync("HistoryPage.aspx?ID=1&WF=x").Result.IsSuccessStatusCode)
                        return;
                }
                catch (AggregateException)
                {
                    //not listening yet
                }
                if (process.HasExited || waited.Elapsed > TimeSpan.FromMinutes(3))
                {
                    // Cleans up here because a constructor that throws gives no instance that
                    // could be disposed later.
                    Dispose();
                    lock (output) throw new Exception("The site did not start:\n" + output);
                }
            }
        }

        public string Get(string query)
        {
            // GetStringAsync throws on a non-2xx status, so a page reporting an error still has to
            // answer 2xx for its text to reach a test.
            return client.GetStringAsync("HistoryPage.aspx?" + query).Result;
        }

        public void Dispose()
        {
            // Kills the whole process tree, because the site runs as a child of bash.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            Directory.Delete(root, true);
        }
    }

    public class HistoryPageTests : IClassFixture<Site>
    {
        private readonly Site site;

        public HistoryPageTests(Site site)
        {
            this.site = site;
        }

        //The cells of each row of the "Tasks" or "Workflow History" table, joined by '|'
        private static List<string> Rows(string page, string table)
        {
            // The part after "summary=" that starts with the table name and '>' is that table's
            // section; Single throws if no part, or more than one, matches.
            string section = page.Split("summary=").Single(part => part.StartsWith(table + ">"));
            // A row is the text from a <tr class=''> up to the next </tr> that is followed by <tr
            // valign='top'. An empty cell leaves nothing between its pipes, as in the trailing "|"
            // of a started row.
            return Regex.Matches(section, "<tr class=''>(.*?)</tr><tr valign='top'")
                .Select(row => string.Join("|", Regex.Matches(row.Value, "<label>(.*?)</label>").Select(cell => WebUtility.HtmlDecode(cell.Groups[1].Value))))
                .ToList();
        }

        private static string Value(string page, string label)
        {
            // Finds the label whose ID is Lbl_<label>Value; if no label matches, Groups[1].Value
            // is "", so the assertion fails on the value rather than throwing.
            return WebUtility.HtmlDecode(Regex.Match(page, "ID='Lbl_" + label + "Value'[^>]*>(.*?)</label>").Groups[1].Value);
        }

        [Fact]
        public void TheSampleItemShowsItsWorkflowInformationTasksAndHistoryInTheMasterPage()
        {
            string page = site.Get("ID=1&WF=Contract%20Approval");

            Assert.Matches("<title>\\s*Workflow History\\s*</title>", page);
            Assert.Equal("Anna Berg", Value(page, "initiator"));
            Assert.Equal("Supply-Contract.docx", Value(page, "item"));
            Assert.Equal("2026-03-02 09:15", Value(page, "started"));
            Assert.Equal("Approved", Value(page, "status"));
            Assert.Equal("2026-03-04 16:40", Value(page, "lastRun"));
            Assert.Equal(2, Rows(page, "Tasks").Count);
            //rows of item 7 of the same list, and of the Invoice Review workflow on another list, are left out
            Assert.Equal(new[]
            {
                "2026-03-02 09:15|1|Anna Berg|Contract Approval was started.|",
                "2026-03-04 16:40|2|Ben Cole|Contract Approval was completed.|Approved"
            }, Rows(page, "Workflow History"));
        }

        [Fact]
        public void TasksArePickedByEitherXLinkFormAndTheirWorkflowWithTheAssigneeAndCompletion()
        {
            string page = site.Get("ID=1&WF=Contract%20Approval");

            //the first by "<web url>/<list>/<item id>, Title", the second by "...?ID=5, Title"; the other item's task
            //after the first, the other workflow's and the one with no xLink are left out
            Assert.Equal(new[]
            {
                "Anna Berg|Review contract|2026-03-03|Completed|Completed",
                "Ben Cole|Sign contract||In Progress|"
            }, Rows(page, "Tasks"));
            // On the Invoice Review task the completion cell reads "False".
            Assert.Equal(new[] { "Carl Diaz|Check invoice|2026-04-12|Not Started|False" },
                Rows(site.Get("ID=2&WF=Invoice%20Review"), "Tasks"));
        }

        [Fact]
        public void TskAndHstPickTheTaskAndHistoryListsAndFallBackToTasksAndWorkflowHistory()
        {
            // TSK and HST name the lists that the tasks and history are read from.
            string archived = site.Get("ID=1&WF=Contract%20Approval&TSK=Archived%20Tasks&HST=Archived%20History");
            Assert.Equal(new[] { "Dana Eve|Archived draft review|2025-11-20|Completed|Completed" }, Rows(archived, "Tasks"));
            Assert.Equal(new[] { "2025-11-18 14:05|1|Dana Eve|Archived draft approval was started.|" }, Rows(archived, "Workflow History"));

            // Unknown list names fall back to the default lists, which give the same two rows of
            // each kind as the first test.
            string unknown = site.Get("ID=1&WF=Contract%20Approval&TSK=No%20Such%20List&HST=No%20Such%20List");
            Assert.Equal(2, Rows(unknown, "Tasks").Count);
            Assert.Equal(2, Rows(unknown, "Workflow History").Count);
        }

        [Fact]
        public void AnIdWithNoItemShowsTheErrorMessageAndStackTrace()
        {
            string page = site.Get("ID=999&WF=Contract%20Approval");

            Assert.Contains("Item 999 does not exist", page);
            Assert.Contains("at fenlaRix.WFHistory.HistoryPage.DisplayWorkflowInfo", page);
            //the trace's "in <module id>:0" is shown as text, not taken for markup
            Assert.Matches("DisplayWorkflowInfo \\(\\) \\[0x[0-9a-f]+\\] in &lt;[0-9a-f]+&gt;:0", page);
            Assert.DoesNotContain("Workflow Information", page);
        }
    }
}
