/*
 * Holds the format strings that TableDetails.RefreshXml joins into one XML document per table: a
 * header with the row and cell counts, then sections for text, foreground colour, background
 * colour and background image, then the closing tag. It also holds two tuning values.
 */
namespace PRIROLOR.Util
{
    internal class GridControlConstants
    {
        /// <summary>
        /// Placeholder {0} takes the row count and {1} the number of cells per row, for example 4
        /// and 3 for a table of 4 rows with 3 cells each.
        /// </summary>
        internal static readonly string RESP_XML_HDR =
                                                        @"<?xml version=""1.0"" ?>
                                    <TableXml>  
                                        <TableDetails>
	                                        <NoOfRows>{0}</NoOfRows>
	                                        <NoOfCells>{1}</NoOfCells>
                                        </TableDetails>";

        internal static readonly string RESP_XML_TBL_DATA_START = @"<TableData>";

        internal static readonly string RESP_XML_TBL_DATA_END = @"</TableData>";

        internal static readonly string RESP_XML_BODY_DATA = "<Data>{0}</Data>";

        internal static readonly string RESP_XML_TBL_CLR_START = @"<TblFClr>";

        internal static readonly string RESP_XML_TBL_CLR_END = @"</TblFClr>";

        internal static readonly string RESP_XML_TBL_BCLR_START = @"<TblBClr>";

        internal static readonly string RESP_XML_TBL_BCLR_END = @"</TblBClr>";

        internal static readonly string RESP_XML_TBL_BK_IMG = @"<TblBImg>{0}</TblBImg>";

        /// <summary>
        /// Uses the same template as RESP_XML_BODY_DATA, so each colour entry is also wrapped in a
        /// Data element.
        /// </summary>
        internal static readonly string RESP_XML_BODY_COLOR = "<Data>{0}</Data>";

        internal static readonly string RESP_XML_TAIL = "</TableXml>";

        /// <summary>
        /// Milliseconds the handler waits for an update before it answers one control's waiting polls.
        /// </summary>
        internal static readonly int WAIT_TIMEOUT = 100000;

        internal static readonly int NUMBER_OF_THREADS = 4;

    }
}
