/*
 * Server table control that pushes per-session cell changes to the browser by long polling.
 * LoadControl injects a script that keeps posting to GridMultiClientControlComet.ashx with the
 * control's client id and the session id. It also registers the control through GridAsynchHandler
 * and copies the rendered table into a TableDetails for that session. The Dyn methods read or edit
 * that copy; DynUpdateClient queues the session, rebuilds its XML and signals the control's
 * AutoResetEvent, and GetNextAndRemoveClient and GetXmlFeed then supply the session and the XML to
 * send. The table map and the pending-session set are static, so every instance shares them.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace PRIROLOR.Util
{
    /// <summary>
    /// Derives from Table, so the rows and cells built on the page are what TableDetails copies the
    /// first time LoadControl runs for a session.
    /// </summary>
    [ToolboxData("<{0}:GridMultiClientControlComet runat=server></{0}:GridMultiClientControlComet>")]
    [DefaultProperty("Text")]    
    public class GridMultiClientControlComet : Table
    {
        /// <summary>
        /// Creates the shared state once per application domain, before any instance or static
        /// member is used.
        /// </summary>
        static GridMultiClientControlComet()
        {
            lockObj = new object();
            tablesForClient = new MultimapBK<string, TableDetails>();
            sessionsToUpdate = new Dictionary<string, string>();
        }
      

        /// <summary>
        /// Must run before any DynUpdateClient call on this instance, because that method signals
        /// updateEvent, which is assigned here. The event exists before RegisterControl is called,
        /// and the table copy is taken last.
        /// </summary>
        public void LoadControl(Page PageLoading)
        {
            // The script reads the reply by position: child 1 of the document is TableXml, whose
            // children 0 to 4 are TableDetails, TableData, TblFClr, TblBClr and TblBImg. Counter
            // walks the cells row by row, so with 3 cells per row, row 1 cell 2 reads entry 5. A
            // cell whose text differs is underlined and takes the new text and colours; an
            // unchanged cell is reset to black text. Every completed reply, empty or not, starts
            // the next request at once, which keeps one poll open per page.
            string scriptString = @"<script type=""text/javascript"">
                                                   //<![CDATA[
                                                    {
                                                    function serverRequest" + this.ClientID + @"(args,context)
                                                    { 
                                                        var objXmlDoc = new ActiveXObject(""Msxml2.DOMDocument"");
            
                                                        var url = ""~/GridMultiClientControlComet.ashx?Id=" + this.ClientID + "&Session=" + PageLoading.Session.SessionID + @""";
                                                        var req;
                                                        if (window.XMLHttpRequest && !(window.ActiveXObject))
                                                        {
                                                            try
                                                            {
                                                                req = new XMLHttpRequest();
                                                            }
                                                            catch (e)
                                                            {
                                                                req = false;
                                                            }
                                                            // branch for IE/Windows ActiveX version
                                                        }
                                                        else if (window.ActiveXObject)
                                                        {
                                                            try
                                                            {
                                                                req = new ActiveXObject(""Msxml2.XMLHTTP"");
                                                            }
                                                            catch (e)
                                                            {
                                                                try
                                                                {
                                                                    req = new ActiveXObject(""Microsoft.XMLHTTP"");
                                                                }
                                                                catch (e)
                                                                {
                                                                    req = false;
                                                                }
                                                            }
                                                        }

                                                        req.onreadystatechange=function()
                                                        {  
                                                            if(req.readyState == 4 && req.status==200)
                                                            {  
                                                                if (req.responseXML.childNodes.length != 0)
                                                                {
                                                                    var NoOfRows = req.responseXML.childNodes(1).childNodes(0).childNodes(0).text;
                                                                    var NoOfCells = req.responseXML.childNodes(1).childNodes(0).childNodes(1).text;
                                                                    var Counter = 0;
                                                                    var RowItem = 0;
                                                                    var CellItem = 0;
            
                                                                    for(RowItem = 0; RowItem < NoOfRows; RowItem++)
                                                                    {
                                                                        for(CellItem = 0; CellItem < NoOfCells; CellItem++)
                                                                        {
                                                                            if (document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].innerText != req.responseXML.childNodes(1).childNodes(1).childNodes(Counter).text)
                                                                            {
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.textDecorationUnderline = true;
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].borderColor = req.responseXML.childNodes(1).childNodes(2).childNodes(Counter).text;
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].innerText = req.responseXML.childNodes(1).childNodes(1).childNodes(Counter).text;             
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.color = req.responseXML.childNodes(1).childNodes(2).childNodes(Counter).text;             
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.backgroundColor  = req.responseXML.childNodes(1).childNodes(3).childNodes(Counter).text;             
                                                                            }
                                                                            else
                                                                            {
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.textDecorationUnderline = false;
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].borderColor = """";
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.color = ""Black"";             
                                                                                document.getElementById('" + this.ClientID + @"').rows[RowItem].cells[CellItem].style.backgroundColor = req.responseXML.childNodes(1).childNodes(3).childNodes(Counter).text;             
                                                                                
                                                                            }

                                                                            Counter++;
                                                                        }
                                                                    }
                                                                    
                                                                    document.getElementById('" + this.ClientID + @"').style.backgroundImage = req.responseXML.childNodes(1).childNodes(4).text;                         
                                                                    document.getElementById('" + this.ClientID + @"').style.backgroundRepeat=""no-repeat"";
                                                                    document.getElementById('" + this.ClientID + @"').style.backgroundPosition=""50% 50%"";
                                                                }
                                                               
                                                                eval(""callServer" + this.ClientID + @"();"");
                                                            }
  
                                                        }
                                                        req.open(""POST"", url, true);
                                                        req.send(null);
                                                    } 
                                                    
                                                    function callServer" + this.ClientID + @"(){
                                                        serverRequest" + this.ClientID + @"(); } callServer" + this.ClientID + @"();}//]]>
                                                    </script>";

            // The event is passed by reference, so the call can assign it; only when the call
            // returns false is a new, non-signalled event created here.
            if (false == GridAsynchHandler.IsControlAlreadyRegistered(this, ref updateEvent))
            {
                updateEvent = new AutoResetEvent(false);
            }

            GridAsynchHandler.RegisterControl(this);   
                        
            // The key includes ClientID, so each control on the page gets its own script, and
            // ClientScript ignores a second registration under the same type and key.
            PageLoading.Page.ClientScript.RegisterStartupScript(this.GetType(), "startup" + this.ClientID, scriptString);

            LoadMultiMapOnce(PageLoading.Session.SessionID);
        }      

        /// <summary>
        /// Only the first load for a session copies the table; later loads, including postbacks,
        /// keep the existing copy and any edits made through the Dyn methods.
        /// </summary>
        void LoadMultiMapOnce(string ClientSessionId)
        {
            TableDetails dynTable = tablesForClient.GetFirstItem(ClientSessionId);

            if (null == dynTable)
            {
                dynTable = new TableDetails(this);
                tablesForClient.Add(ClientSessionId, dynTable);
           }
        }

        /// <summary>
        /// The dictionary serves as a set of session ids: a session that is already pending is not
        /// added twice, so several edits made before one poll leave a single pending entry.
        /// </summary>
        public void AddClient(string ClientToAdd)
        {
            string queuedSession;
            lock (lockObj)
            {
                if (false == sessionsToUpdate.TryGetValue(ClientToAdd, out queuedSession))
                {
                    sessionsToUpdate.Add(ClientToAdd, ClientToAdd);
                }
            }
        }

        /// <summary>
        /// Returns null when no session is pending. Which pending session comes out depends on the
        /// dictionary's enumeration order through Enumerable.First, not on arrival order.
        /// </summary>
        public string GetNextAndRemoveClient()
        {
            string keyToReturn = null;
            lock (lockObj)
            {
                if (sessionsToUpdate.Count > 0)
                {
                    keyToReturn = sessionsToUpdate.First().Key;                    
                    sessionsToUpdate.Remove(keyToReturn);
                }
            }
            return keyToReturn;
        }

        /// <summary>
        /// Returns false when the session has no table copy or the flattened index is past the end.
        /// Only a successful edit with SendUpdateNow set pushes the change; with it false, edits
        /// build up until a later DynUpdateClient rebuilds the XML.
        /// </summary>
        public bool DynModifyTableItem(string SessionId, int Row, int Column, string ValueToReplace, bool SendUpdateNow)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.ModifyElement(Row, Column, ValueToReplace);
                if (true == SendUpdateNow && true == returnVal)
                {
                    DynUpdateClient(SessionId);
                }                
            }
            return returnVal;
        }

        /// <summary>
        /// Follows the same pattern as DynModifyTableItem but edits the foreground colour list; the
        /// colour becomes an HTML colour string the next time the XML is rebuilt.
        /// </summary>
        public bool DynModifyTableFColor(string SessionId, int Row, int Column, Color ColorToModify, bool SendUpdateNow)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.ModifyForeColor(Row, Column, ColorToModify);
                if (true == SendUpdateNow && true == returnVal)
                {
                    DynUpdateClient(SessionId);
                }
            }                        
            return returnVal;
        }

        public bool DynModifyTableBColor(string SessionId, int Row, int Column, Color ColorToModify, bool SendUpdateNow)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.ModifyBackColor(Row, Column, ColorToModify);
                if (true == SendUpdateNow && true == returnVal)
                {           
                    DynUpdateClient(SessionId);
                }
            }        
            return returnVal;
        }

        /// <summary>
        /// Row and Column are passed on, but TableDetails.ModifyBackImage sets one image for the
        /// whole table and reports success whenever a table copy exists.
        /// </summary>
        public bool DynModifyBackImage(string SessionId, int Row, int Column, string BackgroundImg, bool SendUpdateNow)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.ModifyBackImage(Row, Column, BackgroundImg);
                if (true == SendUpdateNow && true == returnVal)
                {
                    DynUpdateClient(SessionId);
                }
            }        
            return returnVal;
        }

        /// <summary>
        /// Value is written only when the method returns true, so on false the caller's variable
        /// keeps what it held.
        /// </summary>
        public bool DynGetContent(string SessionId, int Row, int Col, ref string Value)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.GetElement(Row, Col, ref Value);        
            }
            return returnVal;
        }

        public bool DynGetFColor(string SessionId, int Row, int Col, ref Color Value)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.GetForeColor(Row, Col, ref Value);  
            }
            return returnVal;
        }

        /// <summary>
        /// Succeeds whenever the session has a table copy; a table that had no rows at load reports
        /// 0 rows and 0 columns.
        /// </summary>
        public bool DynGetRowCount(string SessionId, ref int RowCount)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);
 
            if (null != dynTable)
            {
                RowCount = dynTable.GetRowCount();
                returnVal = true;
            }
            return returnVal;
        }

        public bool DynGetColCount(string SessionId, ref int ColCount)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                ColCount = dynTable.GetColCount();
                returnVal = true;
            }
            return returnVal;
        }

        public bool DynGetBColor(string SessionId, int Row, int Col, ref Color Value)
        {
            bool returnVal = false;
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                returnVal = dynTable.GetBackColor(Row, Col, ref Value);
            }
            return returnVal;
        }

        /// <summary>
        /// The order matters: the session is queued first, the XML is rebuilt next, and only then
        /// is the event set, so a thread woken by Set finds both the session and the current XML.
        /// The session is queued even when it has no table copy, in which case GetXmlFeed later
        /// returns an empty string.
        /// </summary>
        public void DynUpdateClient(string SessionId)
        {
            AddClient(SessionId);

            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                dynTable.RefreshXml();
            }

            // AutoResetEvent releases one waiting thread and then resets itself; a Set with no
            // thread waiting stays signalled until the next wait.
            updateEvent.Set();
        }

        /// <summary>
        /// Lets code in this assembly wait on the same event that DynUpdateClient sets.
        /// </summary>
        internal AutoResetEvent UpdateEvent
        {
            get { return updateEvent; }
        }

        /// <summary>
        /// Returns a new string copied from the builder, so later RefreshXml calls do not change
        /// the caller's copy; returns an empty string when the session has no table copy.
        /// </summary>
        internal string GetXmlFeed(string SessionId)
        {
            string valToReturn = "";
            TableDetails dynTable = tablesForClient.GetFirstItem(SessionId);

            if (null != dynTable)
            {
                return dynTable.XmlFeed.ToString();
            }
            return valToReturn;
        }

        /// <summary>
        /// One event per control instance, unlike the static collections below.
        /// </summary>
        AutoResetEvent updateEvent;
        /// <summary>
        /// Keyed only by session id, so every instance of this control shares one table copy per
        /// session.
        /// </summary>
        static MultimapBK<string, TableDetails> tablesForClient;
        static Dictionary<string, string> sessionsToUpdate;
        /// <summary>
        /// Guards sessionsToUpdate only; TableDetails uses its own lock for the table contents.
        /// </summary>
        static object lockObj;
    }
}
