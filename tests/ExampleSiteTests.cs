/*
 * End-to-end tests that start the example site as a separate process and drive it over HTTP the
 * way a browser would. A test loads the page to get a session cookie, opens long polls to the
 * comet handler and posts the page's form to change cells. ExampleSite is the class fixture, so
 * the tests in ExampleSiteTests share one running site, and each PageSession has its own cookies
 * and therefore its own ASP.NET session. The tests rely on this order: a session's first poll is
 * answered at once with the whole feed, and the next poll waits until a change with SendNowBox or
 * a Send post releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PRIROLOR.Util.Tests
{
    /// <summary>
    /// Starts the example site with example/run (fastcgi-mono-server4 behind nginx) and stops it
    /// when the tests are done.
    /// </summary>
    public class ExampleSite : IDisposable
    {
        internal const string BaseUrl = "http://127.0.0.1:8085/";
        readonly Process site;

        public ExampleSite()
        {
            // Raises the per-host connection limit so that polls left waiting do not hold up later
            // requests to the same host.
            ServicePointManager.DefaultConnectionLimit = 20;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory until one contains example/run; trimming the
            // trailing separator makes GetDirectoryName return the parent, so "/a/b/bin/" becomes
            // "/a/b".
            while (!File.Exists(Path.Combine(dir, "example", "run")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // UseShellExecute false starts bash itself, so site.Id is the pid that Dispose
            // signals.
            site = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "example", "run")) { UseShellExecute = false });
            using (HttpClient client = new HttpClient())
            {
                // Retries every 500 ms for up to 120 s, and stops early if the script has already
                // exited.
                for (DateTime end = DateTime.Now.AddSeconds(120); DateTime.Now < end && !site.HasExited; Task.Delay(500).Wait())
                {
                    try
                    {
                        // Result wraps connection failures in AggregateException; swallowing it
                        // lets the loop retry while the server is not yet listening.
                        if (client.GetAsync(BaseUrl + "Default.aspx").Result.IsSuccessStatusCode)
                            return;
                    }
                    catch (AggregateException) { }
                }
            }
            // Stops the script before throwing, so a site that never came up is not left running.
            Dispose();
            throw new InvalidOperationException("the example site did not start");
        }

        public void Dispose()
        {
            // Sends SIGTERM to the bash process and waits for kill to finish, then gives bash up
            // to 30 s to exit.
            Process.Start("kill", "-TERM " + site.Id).WaitForExit();
            site.WaitForExit(30000);
        }
    }

    /// <summary>
    /// One browser session on the example page: its cookie, the page's form and the long poll.
    /// </summary>
    class PageSession
    {
        /// <summary>
        /// Holds the ASP.NET_SessionId cookie from the first page load and sends it back on every
        /// later request.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();
        readonly HttpClient client;
        internal string Html;
        internal string SessionId;

        internal PageSession()
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(ExampleSite.BaseUrl) };
            // The first GET starts the session; the returned markup is kept so Post can resend its
            // hidden fields.
            Html = client.GetStringAsync("Default.aspx").Result;
            SessionId = cookies.GetCookies(new Uri(ExampleSite.BaseUrl))["ASP.NET_SessionId"].Value;
        }

        internal Task<HttpResponseMessage> Poll()
        {
            // The empty-body POST names this page's session, and the returned task stays
            // incomplete until the handler answers.
            return client.PostAsync("~/GridMultiClientControlComet.ashx?Id=Grid1&Session=" + SessionId, new StringContent(""));
        }

        internal static XDocument Feed(Task<HttpResponseMessage> Poll)
        {
            // Waits up to 10 s for the answer, then checks that the body is XML before parsing it.
            Assert.True(Poll.Wait(10000), "the poll was not answered");
            Assert.Equal("text/xml", Poll.Result.Content.Headers.ContentType.MediaType);
            return XDocument.Parse(Poll.Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Posts the form with the given button and fields, and returns the label's text.
        /// </summary>
        internal string Post(string Button, params string[] Fields)
        {
            // Collects every hidden input, such as the view state, by name and value as they stand
            // in the markup; the pattern depends on the attribute order type, name, id, value.
            Dictionary<string, string> form = Regex.Matches(Html, @"<input type=""hidden"" name=""([^""]+)"" id=""[^""]+"" value=""([^""]*)""")
                                                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // The key being present marks this as the clicked button, and the value is just its
            // name.
            form[Button] = Button;
            // Fields are flattened name/value pairs, so ("RowBox", "2", "ColumnBox", "1") sets
            // RowBox=2 and ColumnBox=1 and overrides any hidden field of the same name.
            for (int i = 0; i < Fields.Length; i += 2)
                form[Fields[i]] = Fields[i + 1];
            // The response replaces Html, so the next Post sends the view state that this post
            // produced.
            Html = client.PostAsync("Default.aspx", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
            // If the label is missing, the failed match yields an empty string.
            return WebUtility.HtmlDecode(Regex.Match(Html, @"<span id=""ResultLabel"">(.*?)</span>").Groups[1].Value);
        }

        /// <summary>
        /// Makes the session's first poll, answered at once, and starts the next one, which waits.
        /// </summary>
        internal Task<HttpResponseMessage> WaitingPoll()
        {
            Feed(Poll());
            Task<HttpResponseMessage> poll = Poll();
            // Still pending after a second, which shows that the handler is holding the poll.
            Assert.False(poll.Wait(1000), "the second poll did not wait");
            return poll;
        }
    }

    /// <summary>
    /// Each test creates its own PageSession, so the tests share the site but not a session.
    /// </summary>
    public class ExampleSiteTests : IClassFixture<ExampleSite>
    {
        [Fact]
        public void PageLoadRendersTableAndPollingScript()
        {
            PageSession page = new PageSession();
            Assert.Contains("<table id=\"Grid1\"", page.Html);
            Assert.Contains("<td>Apples</td>", page.Html);
            // The page's script must carry this session's id, and the closing quote shows that the
            // URL ends there.
            Assert.Contains("GridMultiClientControlComet.ashx?Id=Grid1&Session=" + page.SessionId + "\"", page.Html);
        }

        [Fact]
        public void FirstPollAnswersWithFeedAndChangeWithSendNowReleasesTheNext()
        {
            PageSession page = new PageSession();
            XDocument feed = PageSession.Feed(page.Poll());
            Assert.Equal("3", feed.Root.Element("TableDetails").Element("NoOfRows").Value);
            Assert.Equal("3", feed.Root.Element("TableDetails").Element("NoOfCells").Value);
            // TableData is flattened row by row: the header row, then the two item rows.
            Assert.Equal(new[] { "Item", "Price", "Stock", "Apples", "1.20", "40", "Pears", "1.50", "25" }, TableDetailsTests.Section(feed, "TableData"));

            Task<HttpResponseMessage> poll = page.Poll();
            Assert.False(poll.Wait(1000), "the second poll did not wait");
            // "on" is what a checked checkbox posts; row 2, column 1 is the Pears price.
            page.Post("ChangeButton", "RowBox", "2", "ColumnBox", "1", "TextBox1", "1.99", "SendNowBox", "on");
            // Index 7 is row 2, column 1, because 2 * 3 + 1 = 7 with three cells per row.
            Assert.Equal("1.99", TableDetailsTests.Section(PageSession.Feed(poll), "TableData")[7]);
        }

        [Theory]
        [InlineData("ForeColorBox", "Red", "TblFClr")]
        [InlineData("BackColorBox", "Yellow", "TblBClr")]
        public void ColourChangeWithSendNowIsPushed(string Field, string Colour, string Section)
        {
            PageSession page = new PageSession();
            Task<HttpResponseMessage> poll = page.WaitingPoll();
            page.Post("ChangeButton", "RowBox", "1", "ColumnBox", "2", Field, Colour, "SendNowBox", "on");
            // Row 1, column 2 is flat index 1 * 3 + 2 = 5 in the colour section.
            Assert.Equal(Colour, TableDetailsTests.Section(PageSession.Feed(poll), Section)[5]);
        }

        [Fact]
        public void BackgroundImageWithSendNowIsPushed()
        {
            PageSession page = new PageSession();
            Task<HttpResponseMessage> poll = page.WaitingPoll();
            page.Post("ChangeButton", "RowBox", "0", "ColumnBox", "0", "ImageBox", "bg.png", "SendNowBox", "on");
            // TblBImg is a single element holding the image path wrapped in url(...).
            Assert.Equal("url(bg.png)", PageSession.Feed(poll).Root.Element("TblBImg").Value);
        }

        [Fact]
        public void ChangeWithoutSendNowWaitsForSend()
        {
            PageSession page = new PageSession();
            Task<HttpResponseMessage> poll = page.WaitingPoll();
            string label = page.Post("ChangeButton", "RowBox", "1", "ColumnBox", "0", "TextBox1", "Plums");
            Assert.Equal("Cell 1,0: text 'Plums', fore colour '', back colour ''; table of 3 rows by 3 columns", label);
            // Without SendNowBox the change is stored but the waiting poll is not released.
            Assert.False(poll.Wait(1000), "the poll was released without Send");
            // Send releases the poll; row and column are posted again alongside it.
            page.Post("SendButton", "RowBox", "1", "ColumnBox", "0");
            // Row 1, column 0 is flat index 1 * 3 + 0 = 3.
            Assert.Equal("Plums", TableDetailsTests.Section(PageSession.Feed(poll), "TableData")[3]);
        }

        [Fact]
        public void RowOutsideTheTableIsReportedAndChangesNothing()
        {
            PageSession page = new PageSession();
            Task<HttpResponseMessage> poll = page.WaitingPoll();
            // The table has only rows 0 to 2, so row 5 is rejected with a message even though
            // SendNowBox is checked.
            Assert.Equal("Cell 5,0 lies outside the table", page.Post("ChangeButton", "RowBox", "5", "ColumnBox", "0", "TextBox1", "x", "SendNowBox", "on"));
            Assert.False(poll.Wait(1000), "a failed change released the poll");
            page.Post("SendButton", "RowBox", "0", "ColumnBox", "0");
            // After the rejected change, the feed still holds the starting data.
            Assert.Equal(new[] { "Item", "Price", "Stock", "Apples", "1.20", "40", "Pears", "1.50", "25" }, TableDetailsTests.Section(PageSession.Feed(poll), "TableData"));
        }
    }
}
