/*
 * Keeps a flat, row-by-row copy of one table's cell text, foreground colours and background
 * colours, plus a background image, and renders them into the XML that the polling script reads.
 * The constructor copies the server Table, the Modify and Get methods edit or read single cells by
 * index, and RefreshXml rebuilds the cached XML in the StringBuilder that XmlFeed returns. List
 * access and rebuilding share one lock, so an edit and a rebuild never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using System.Drawing;

namespace PRIROLOR.Util
{
    internal class TableDetails
    {

        /// <summary>
        /// Constructor
        /// </summary>
        internal TableDetails(Table tableToDynamize)
        {
            lockObj = new object();

            dynTableContent = new List<string>();
            dynCellForeColor = new List<Color>();
            dynCellBackColor = new List<Color>();

            xmlComposer = new StringBuilder();

            dynBackgroundImage = "";

            // A table with no rows returns early, leaving all three lists empty, colCount at 0 and
            // the XML builder empty until RefreshXml is called.
            rowCount = tableToDynamize.Rows.Count;

            if (0 >= rowCount)
                return;

            // Every row is read using the first row's cell count, so each list holds rowCount
            // times colCount entries; for 4 rows of 3 cells that is 12.
            colCount = tableToDynamize.Rows[0].Cells.Count;

            for (int rowItem = 0; rowItem < rowCount; rowItem++)
            {
                for (int colItem = 0; colItem < colCount; colItem++)
                {
                    dynTableContent.Add(tableToDynamize.Rows[rowItem].Cells[colItem].Text);
                    dynCellBackColor.Add(tableToDynamize.Rows[rowItem].Cells[colItem].BackColor);
                    dynCellForeColor.Add(tableToDynamize.Rows[rowItem].Cells[colItem].ForeColor);

                    // The background is stored in CSS url(...) form, ready for the script to
                    // assign to style.backgroundImage; when BackImageUrl is empty it stays an
                    // empty string.
                    if (!String.IsNullOrEmpty(tableToDynamize.BackImageUrl))
                    {
                        dynBackgroundImage = @"url(" + tableToDynamize.BackImageUrl + ")";
                    }
                   
                }
            }
            RefreshXml();          
        }

        /// <summary>
        /// Clears the builder by setting Length to 0 and rebuilds the whole document, so XmlFeed
        /// reflects the lists as of the last call, not the last edit. Each section loops over
        /// rowCount times colCount entries in the same order, which lets the script match entries
        /// across sections with one counter.
        /// </summary>
        internal void RefreshXml()
        {
            lock (lockObj)
            {
                xmlComposer.Length = 0;

                //Setup header with number of rows and number of cells
                xmlComposer.AppendFormat(GridControlConstants.RESP_XML_HDR, rowCount, colCount);

                //Append data
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_DATA_START);
                for (int dataItem = 0; dataItem < (rowCount * colCount); dataItem++)
                {
                    xmlComposer.AppendFormat(GridControlConstants.RESP_XML_BODY_DATA, dynTableContent[dataItem]);                   
                }
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_DATA_END);

                //Start appending the foreground color section            
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_CLR_START);
                for (int clrItem = 0; clrItem < (rowCount * colCount); clrItem++)
                {
                    // ColorTranslator.ToHtml gives a colour name or the #RRGGBB form; Color.Empty,
                    // the default for a cell with no colour set, becomes an empty string.
                    xmlComposer.AppendFormat(GridControlConstants.RESP_XML_BODY_COLOR,
                                                    ColorTranslator.ToHtml(dynCellForeColor[clrItem]));                    
                }
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_CLR_END);

                //Start appending the Background Color section            
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_BCLR_START);
                for (int clrItem = 0; clrItem < (rowCount * colCount); clrItem++)
                {
                    xmlComposer.AppendFormat(GridControlConstants.RESP_XML_BODY_COLOR,
                                                    ColorTranslator.ToHtml(dynCellBackColor[clrItem]));
                }
                xmlComposer.Append(GridControlConstants.RESP_XML_TBL_BCLR_END);

                //Start appending the Image tag
                xmlComposer.AppendFormat(GridControlConstants.RESP_XML_TBL_BK_IMG, dynBackgroundImage);

                //Append tail for XML
                xmlComposer.Append(GridControlConstants.RESP_XML_TAIL);
            }
        }

        internal bool ModifyElement(int Row, int Col, string Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    dynTableContent[Col + (Row * colCount)] = Value;
                    returnVal = true;
                }
            }
            return returnVal;
        }

        internal bool ModifyForeColor(int Row, int Col, Color Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    dynCellForeColor[Col + (Row * colCount)] = Value;
                    returnVal = true;
                }
            }
            return returnVal;
        }

        internal bool ModifyBackColor(int Row, int Col, Color Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    dynCellBackColor[Col + (Row * colCount)] = Value;
                    returnVal = true;
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Row and Col are not used: the image covers the whole table and is stored in url(...)
        /// form. Always returns true.
        /// </summary>
        internal bool ModifyBackImage(int Row, int Col, string Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                dynBackgroundImage = @"url(" + Value + ")";
                returnVal = true;
            }
            return returnVal;
        }

        /// <summary>
        /// Value is assigned only when the index passes the bounds test; otherwise the caller's
        /// value is left as it was.
        /// </summary>
        internal bool GetElement(int Row, int Col, ref string Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    Value = dynTableContent[Col + (Row * colCount)];
                    returnVal = true;
                }
            }
            return returnVal;
        }

        internal bool GetForeColor(int Row, int Col, ref Color Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    Value = dynCellForeColor[Col + (Row * colCount)];
                    returnVal = true;
                }
            }
            return returnVal;
        }

        internal bool GetBackColor(int Row, int Col, ref Color Value)
        {
            bool returnVal = false;
            lock (lockObj)
            {
                //Check the bounds
                if ((Col + (Row * colCount)) < (dynTableContent.Count))
                {
                    Value = dynCellBackColor[Col + (Row * colCount)];
                    returnVal = true;
                }
            }
            return returnVal;
        }

        internal int GetRowCount()
        {
            return rowCount;
        }

        internal int GetColCount()
        {
            return colCount;
        }

        /// <summary>
        /// Returns the builder itself, not a copy, so readers see whatever the next RefreshXml
        /// writes; GridMultiClientControlComet.GetXmlFeed converts it to a string.
        /// </summary>
        internal StringBuilder XmlFeed
        {
            get { return xmlComposer; }
        }

        /// <summary>
        /// All three lists use the same index, Col plus Row times colCount, and only the
        /// constructor adds entries to them.
        /// </summary>
        List<string> dynTableContent;
        List<Color> dynCellForeColor;
        List<Color> dynCellBackColor;
        StringBuilder xmlComposer;

        string dynBackgroundImage;

        int rowCount;
        int colCount;

        /// <summary>
        /// Guards the lists, the image string and the builder; GetRowCount and GetColCount read
        /// without it, since the counts are set only in the constructor.
        /// </summary>
        object lockObj;
    }
}
