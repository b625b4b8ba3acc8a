/*
 * Unit tests that drive TableDetails, ResponseDetails, MultimapBK and GridAsynchHandler directly,
 * in process, with no server. MakeTable builds a 2 by 3 Web Forms table with known texts, one fore
 * colour, one back colour and a background image, and Section flattens a named section of a feed
 * into its Data values. Request builds a GridAsynchResult and queues it in a ResponseDetails, and
 * it can record completions through the result's callback; the handler tests compare those
 * recordings to see which queued requests each worker procedure completes. The last test sets up
 * an HttpContext with an in-process session by hand, so controls can be registered without a web
 * server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Xunit;

namespace PRIROLOR.Util.Tests
{
    public class TableDetailsTests
    {
        static TableDetails MakeTable()
        {
            Table table = new Table();
            table.BackImageUrl = "bg.png";
            for (int rowItem = 0; rowItem < 2; rowItem++)
            {
                TableRow row = new TableRow();
                for (int colItem = 0; colItem < 3; colItem++)
                    row.Cells.Add(new TableCell { Text = "r" + rowItem + "c" + colItem });
                table.Rows.Add(row);
            }
            // Red goes to cell 0,1 and Blue to cell 1,2, so in the colour sections only flat
            // indices 1 and 5 (1 * 3 + 2) are non-empty.
            table.Rows[0].Cells[1].ForeColor = Color.Red;
            table.Rows[1].Cells[2].BackColor = Color.Blue;
            return new TableDetails(table);
        }

        internal static string[] Section(XDocument Feed, string Name)
        {
            // Returns the text of each Data child in document order, which is row-major order for
            // the cell sections.
            return Feed.Root.Element(Name).Elements("Data").Select(e => e.Value).ToArray();
        }

        [Fact]
        public void FeedHoldsCountsCellsInRowOrderColoursAndImage()
        {
            XDocument feed = XDocument.Parse(MakeTable().XmlFeed.ToString());
            Assert.Equal("2", feed.Root.Element("TableDetails").Element("NoOfRows").Value);
            Assert.Equal("3", feed.Root.Element("TableDetails").Element("NoOfCells").Value);
            Assert.Equal(new[] { "r0c0", "r0c1", "r0c2", "r1c0", "r1c1", "r1c2" }, Section(feed, "TableData"));
            // Cells without a colour appear as empty strings, and a named colour appears by its
            // name.
            Assert.Equal(new[] { "", "Red", "", "", "", "" }, Section(feed, "TblFClr"));
            Assert.Equal(new[] { "", "", "", "", "", "Blue" }, Section(feed, "TblBClr"));
            Assert.Equal("url(bg.png)", feed.Root.Element("TblBImg").Value);
        }

        [Fact]
        public void ModifyReachesTheFeedOnRefreshAndPastTheEndChangesNothing()
        {
            TableDetails table = MakeTable();
            string before = table.XmlFeed.ToString();

            // Row 2 is one past the last row (the rows are 0 and 1), so every accessor reports
            // false.
            Assert.False(table.ModifyElement(2, 0, "x"));
            Assert.False(table.ModifyForeColor(2, 0, Color.Green));
            Assert.False(table.ModifyBackColor(2, 0, Color.Green));
            string value = null;
            Assert.False(table.GetElement(2, 0, ref value));
            table.RefreshXml();
            // RefreshXml after only failed changes leaves the rendered feed unchanged.
            Assert.Equal(before, table.XmlFeed.ToString());

            Assert.True(table.ModifyElement(1, 2, "new"));
            Assert.True(table.ModifyBackImage(0, 0, "img.png"));
            // Successful changes do not show in XmlFeed until RefreshXml rebuilds it.
            Assert.Equal(before, table.XmlFeed.ToString());
            table.RefreshXml();
            XDocument feed = XDocument.Parse(table.XmlFeed.ToString());
            // Cell 1,2 is flat index 5.
            Assert.Equal("new", Section(feed, "TableData")[5]);
            Assert.Equal("url(img.png)", feed.Root.Element("TblBImg").Value);
        }

        [Fact]
        public void TableWithNoRowsGivesAnEmptyFeed()
        {
            // A table with no rows renders an empty feed string.
            Assert.Equal("", new TableDetails(new Table()).XmlFeed.ToString());
        }
    }

    public class ResponseDetailsAndMultimapTests
    {
        /// <summary>
        /// Queues a request whose completion, when Completed is given, is recorded there.
        /// </summary>
        internal static GridAsynchResult Request(ResponseDetails RespDetails, string SessionId, ClientStatus Status, List<IAsyncResult> Completed = null)
        {
            // The callback appends to Completed, so pass null only when the test never completes
            // the request.
            GridAsynchResult asynchResult = new GridAsynchResult(SessionId, RespDetails, null, ar => Completed.Add(ar), Status, null);
            RespDetails.AddClient(asynchResult);
            return asynchResult;
        }

        [Fact]
        public void RepeatRequestGivesNewestOnceAndRemoveGivesArrivalOrder()
        {
            ResponseDetails respDetails = new ResponseDetails(null);
            GridAsynchResult first = Request(respDetails, "s1", ClientStatus.Updated);
            GridAsynchResult repeat = Request(respDetails, "s1", ClientStatus.Updated);
            GridAsynchResult other = Request(respDetails, "s2", ClientStatus.Updated);

            // GetClientToUpdate hands out the newest request for s1 and only once; the second call
            // gives null.
            Assert.Same(repeat, respDetails.GetClientToUpdate("s1"));
            Assert.Null(respDetails.GetClientToUpdate("s1"));

            // RemoveClient still returns s1's requests, so GetClientToUpdate did not take them out
            // of the arrival-order queue.
            Assert.Same(first, respDetails.RemoveClient());
            Assert.Same(repeat, respDetails.RemoveClient());
            Assert.Same(other, respDetails.RemoveClient());
            Assert.Null(respDetails.RemoveClient());
        }

        [Fact]
        public void UpdateRequiredMarksQueuedClientsNotUpdated()
        {
            ResponseDetails respDetails = new ResponseDetails(null);
            GridAsynchResult first = Request(respDetails, "s1", ClientStatus.Updated);
            GridAsynchResult other = Request(respDetails, "s2", ClientStatus.Updated);

            // Setting the flag marks every request already queued as NotUpdated.
            respDetails.UpdateRequired = true;
            Assert.Equal(ClientStatus.NotUpdated, first.Status);
            Assert.Equal(ClientStatus.NotUpdated, other.Status);
        }

        [Fact]
        public void MultimapGivesNullForUnknownKeyAndFirstOfSeveral()
        {
            MultimapBK<string, string> map = new MultimapBK<string, string>();
            Assert.Null(map.GetFirstItem("k"));
            map.Add("k", "a");
            map.Add("k", "b");
            // With several values under one key, the first one added is returned.
            Assert.Equal("a", map.GetFirstItem("k"));
        }
    }

    public class GridAsynchHandlerTests
    {
        [Fact]
        public void LightPathCompletesTheWaitingRequestOfEachQueuedSession()
        {
            GridMultiClientControlComet grid = new GridMultiClientControlComet();
            ResponseDetails respDetails = new ResponseDetails(grid);
            List<IAsyncResult> completed = new List<IAsyncResult>();
            GridAsynchResult first = ResponseDetailsAndMultimapTests.Request(respDetails, "light1", ClientStatus.Updated, completed);
            GridAsynchResult second = ResponseDetailsAndMultimapTests.Request(respDetails, "light2", ClientStatus.Updated, completed);
            // light3 is queued in respDetails but never registered with the grid, so the light
            // path must leave it waiting.
            GridAsynchResult notQueued = ResponseDetailsAndMultimapTests.Request(respDetails, "light3", ClientStatus.Updated, completed);
            grid.AddClient("light1");
            grid.AddClient("light2");

            GridAsynchHandler.WorkerThreadProcLight(respDetails);

            // Sorted by SessionId because the test does not fix the order in which the requests
            // are completed.
            Assert.Equal(new IAsyncResult[] { first, second }, completed.OrderBy(ar => ((GridAsynchResult)ar).SessionId));
            Assert.False(notQueued.IsCompleted);
            // The light path also empties the grid's list of registered sessions.
            Assert.Null(grid.GetNextAndRemoveClient());
        }

        [Fact]
        public void FullPathCompletesNotUpdatedRequestsAndPutsAnUpdatedOneBack()
        {
            ResponseDetails respDetails = new ResponseDetails(null);
            List<IAsyncResult> completed = new List<IAsyncResult>();
            GridAsynchResult first = ResponseDetailsAndMultimapTests.Request(respDetails, "s1", ClientStatus.NotUpdated, completed);
            GridAsynchResult second = ResponseDetailsAndMultimapTests.Request(respDetails, "s2", ClientStatus.NotUpdated, completed);
            GridAsynchResult updated = ResponseDetailsAndMultimapTests.Request(respDetails, "s3", ClientStatus.Updated, completed);

            GridAsynchHandler.WorkerThreadProc(respDetails);

            // The NotUpdated requests are completed in the order they were queued.
            Assert.Equal(new IAsyncResult[] { first, second }, completed);
            Assert.False(updated.IsCompleted);
            // The Updated request goes back on the queue and is the only one left there.
            Assert.Same(updated, respDetails.RemoveClient());
            Assert.Null(respDetails.RemoveClient());
        }

        [Fact]
        public void UpdateOfTheSixtyFourthRegisteredControlIsStillHandled()
        {
            Page page = new Page();
            // A minimal context with output discarded, so the controls can reach
            // HttpContext.Current outside a server.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // The arguments are session id "many", a 20-minute timeout, a new session, cookie mode
            // and in-process state, and the session is not read-only.
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("many", new SessionStateItemCollection(),
                                                                 null, 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            GridMultiClientControlComet grid = null;
            // Every control is registered under the same page and session; after the loop, grid is
            // the 64th one.
            for (int i = 0; i < 64; i++)
            {
                grid = new GridMultiClientControlComet { ID = "Many" + i, ClientIDMode = ClientIDMode.Static };
                grid.LoadControl(page);
            }

            grid.DynUpdateClient("many");
            // Gives the handler's processing thread time to handle the update before the check.
            Thread.Sleep(1000);
            // The update was handled if the grid's list of sessions waiting for it is now empty.
            Assert.Null(grid.GetNextAndRemoveClient());
        }
    }
}
