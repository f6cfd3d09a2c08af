/*
 * Renders the body of a quarantined email inside the preview page's frame, using the body stream
 * and the "content-type;charset" pair that preview.aspx stored in session. Page_Load hands the
 * stream to ProcessStream, which copies it into m_fileBytes and m_lFullSize. Those two fields back
 * the NeedData and NeedSize handlers of the SlidingStream that DisplayText or DisplayHtml then
 * reads, so they must be filled before either display method runs. HTML bodies go through
 * ScrubHelper, and fall back to an entity-escaping byte copy when scrubbing fails; every other
 * type is HTML-encoded and wrapped in a monospace div. Failures write a trace line and redirect to
 * error.aspx with a code from I1 to I6.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;

using SelraNix.ML.Quar;
using LANDETRO.MimeCOM;

using StreamHelper;
using SelraNix.Web.Quarantine.Helpers;

public class itemcontents : System.Web.UI.Page
{
    /// <summary>
    /// Trace category for every FileLog line; preview.aspx uses the same one.
    /// </summary>
    private const string CATEGORY = "QuarWeb";
    /// <summary>
    /// Chunk size for each Read call in GetStreamBytes.
    /// </summary>
    private const int BUFFER_SIZE = 81920;
    private string m_sContentType = "";
    private string m_sCharset = "";
    /// <summary>
    /// Byte count of the body; ss_NeedSize reports it as the SlidingStream's total length.
    /// </summary>
    private long m_lFullSize = 0;
    /// <summary>
    /// Private copy of the body from which ss_NeedData serves byte ranges.
    /// </summary>
    private byte[] m_fileBytes = null;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.Page.IsPostBack) { FileLog("---------- itemcontents.aspx.cs ----------"); }

        // The session value looks like "text/html;utf-8", which gives content type "text/html" and
        // charset "utf-8"; anything after a second ';' is ignored.
        string[] sSubItems = Convert.ToString(Session["ContentType_Charset"]).Split(';');
        m_sContentType = sSubItems[0];
        // Without the session's entry (an expired session) there is no charset, and no body below.
        m_sCharset = sSubItems.Length > 1 ? sSubItems[1] : "";

        if (Session["Body_Stream"] != null)
        {
            Stream data = (Stream)Session["Body_Stream"];

            // This page always removes images and never uses print mode, so HTML bodies go through
            // ScrubberMode.NoImages.
            ProcessStream(data, false/*printMode*/, true/*removeImages*/);
        }
    }

    private void FileLog(string sMessage)
    {
        System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
    }

    private void ErrorLog(string sErrorCode, string sMessage)
    {
        FileLog(string.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));

        // Stores "code;message", for example "I1;" followed by the exception text, under
        // ERROR_DETAILS before going to error.aspx.
        Session["ERROR_DETAILS"] = string.Format("{0};{1}", sErrorCode, sMessage);
        // With endResponse false the thread is not aborted, so the caller keeps running after this
        // returns; each caller here returns or leaves its catch block right after the call.
        Response.Redirect("error.aspx", false);
    }

    private void ProcessStream(Stream sois, bool printMode, bool removeImages)
    {
        try
        {
            // Copies the whole stream from position 0; null comes back only if the stream was null
            // or reading threw, and in that case ErrorLog has already queued the redirect.
            byte[] streamBytes = GetStreamBytes(sois, 0);

            if (streamBytes != null)
            {
                // we need to have the full size of the stream in hand,
                // in order to be able to re-scrub the stream at given positions in case 
                // scrubber state isn't correctly preserved.
                m_lFullSize = streamBytes.LongLength;
                m_fileBytes = new byte[m_lFullSize];
                streamBytes.CopyTo(m_fileBytes, 0);


                // Unbuffered output sends text to the client as it is written; Clear drops
                // anything rendered before this point.
                Response.Buffer = false;
                Response.Clear();

                string sourceCodePage = m_sCharset;
                // No charset in the session value means windows-1252.
                if (string.IsNullOrEmpty(sourceCodePage))
                {
                    sourceCodePage = "windows-1252";
                }
                // A "unicode" charset label is read as utf-8.
                if (sourceCodePage == "unicode")
                {
                    sourceCodePage = "utf-8";
                }

                // The destination code page is the same as the source; sourceCodePage is never
                // empty at this point, so the empty-destination fallbacks in DisplayText and
                // DisplayHtml do not apply on this path.
                string destCodePage = sourceCodePage;
                FileLog("Source encoding: " + sourceCodePage);

                // Only an exact text/html match, ignoring case, takes the scrubbed HTML path;
                // text/plain, an empty type and every other type are shown as escaped text.
                if (m_sContentType.Equals("text/html", StringComparison.InvariantCultureIgnoreCase))
                {
                    DisplayHtml(streamBytes, sourceCodePage, destCodePage, printMode, removeImages);
                }
                else
                {
                    DisplayText(streamBytes, sourceCodePage, destCodePage, printMode);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("I1", ex.Message);
        }
    }

    private void DisplayText(byte[] initialBuffer, string sourceCodePage, string destCodePage, bool printMode)
    {
        try
        {
            FileLog("Writing plain data...");

            // The SlidingStream starts with the full buffer and asks ss_NeedData and ss_NeedSize
            // for further ranges and for the total length.
            using (SlidingStream divsrc = new SlidingStream(initialBuffer))
            {
                divsrc.NeedData += new SlidingStream.NeedDataHandler(ss_NeedData);
                divsrc.NeedSize += new SlidingStream.NeedSizeHandler(ss_NeedSize);

                if (string.IsNullOrEmpty(destCodePage))
                {
                    destCodePage = "utf-8";
                }
                FileLog("Destination encoding: " + destCodePage);

                Response.ContentType = "text/html";
                try {
                    // GetEncoding throws for an unknown code page name; the response then falls
                    // back to Encoding.Default instead of failing.
                    Response.ContentEncoding = Encoding.GetEncoding(destCodePage);
                }
                catch (Exception nsex) when (nsex is NotSupportedException || nsex is ArgumentException)
                {
                    FileLog("Warning: encoding not supported " + nsex.Message);
                    Response.ContentEncoding = Encoding.Default;
                }

                // The meta charset names the same code page as ContentEncoding, so the browser
                // decodes the bytes the way they were written.
                Response.Write("<html><head><meta HTTP-EQUIV=\"Content-Type\" Content=\"text-html; charset=" + destCodePage + "\"></head><body><div style='font-family:monospace'>");

                StreamReader reader = null;
                try
                {
                    // A byte order mark at the start of the body overrides the named source
                    // encoding.
                    reader = new StreamReader(divsrc, Encoding.GetEncoding(sourceCodePage), /* detectEncodingFromByteOrderMarks = */ true);
                }
                catch (Exception nsex) when (nsex is NotSupportedException || nsex is ArgumentException)
                {
                    FileLog("Warning: encoding not supported " + nsex.Message);
                    reader = new StreamReader(divsrc, Encoding.Default, /* detectEncodingFromByteOrderMarks = */ true);
                }

                char[] streamData = new char[40 * 1024];
                int chars = 0;
                while ((chars = reader.Read(streamData, 0, streamData.Length)) > 0)
                {
                    // Encoding runs first, so the <BR> and &nbsp; inserted next are not escaped
                    // themselves.
                    string inputString = HttpUtility.HtmlEncode(new string(streamData, 0, chars));
                    // CRLF is replaced before a lone CR or LF, so one Windows line break gives one
                    // <BR>, not two. A tab becomes seven &nbsp; and a space. Pairs of spaces
                    // become &nbsp;&nbsp;, so runs of spaces survive HTML whitespace collapsing.
                    // For example, "a   b" with three spaces becomes "a&nbsp;&nbsp; b".
                    inputString = inputString.Replace("\r\n", "<BR>").
                                        Replace("\r", "<BR>").
                                        Replace("\n", "<BR>").
                                        Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp; ").
                                        Replace("  ", "&nbsp;&nbsp;");
                    Response.Output.Write(inputString);
                }

                Response.Write("</div></body></html>");
            }

            Response.Flush();
        }
        catch (Exception ex)
        {
            ErrorLog("I2", ex.Message);
        }
    }

    private void DisplayHtml(byte[] initialBuffer, string sourceCodePage, string destCodePage, bool printMode, bool removeImages)
    {
        FileLog("Writing HTML data...");

        Response.ContentType = "text/html";
        using (StreamHelper.SlidingStream divsrc = new StreamHelper.SlidingStream(initialBuffer))
        {
            divsrc.NeedData += new StreamHelper.SlidingStream.NeedDataHandler(ss_NeedData);
            divsrc.NeedSize += new StreamHelper.SlidingStream.NeedSizeHandler(ss_NeedSize);

            if (string.IsNullOrEmpty(destCodePage))
            {
                destCodePage = sourceCodePage;
            }
            FileLog("Destination encoding: " + destCodePage);

            Response.ContentType = "text/html";
            // Unlike DisplayText, this has no fallback: an unsupported name throws outside the try
            // below and reaches ProcessStream's catch as I1.
            Response.ContentEncoding = Encoding.GetEncoding(destCodePage);

            try
            {
                // CPStream wraps the raw response output with the source and destination code page
                // names; as the inner using, it is disposed before the SlidingStream.
                using (StreamHelper.CPStream divdst = new StreamHelper.CPStream(Response.OutputStream, sourceCodePage, destCodePage))
                {
                    WriteHtmlData(divsrc, divdst, printMode, removeImages);
                }
            }
            catch (Exception ex)
            {
                ErrorLog("I3", ex.Message);
            }
        }
    }

    private long ss_NeedSize(object source)
    {
        // ProcessStream sets this value before any display method creates the SlidingStream.
        return m_lFullSize;
    }

    private int ss_NeedData(object source, byte[] buffer, long position, int bufferOffset, int count)
    {
        try
        {
            byte[] dataChunk = new byte[count];
            // Copies count bytes starting at position; a range past the end of m_fileBytes throws
            // and lands in the catch. Example: with a length of 100, position 90 and count 10,
            // this copies the last ten bytes.
            Array.Copy(m_fileBytes, position, dataChunk, 0, count);

            if (dataChunk != null && dataChunk.Length > 0)
            {
                dataChunk.CopyTo(buffer, bufferOffset);
                return dataChunk.Length;
            }
            else
            {
                // A count of zero gives an empty chunk, and zero is returned to signal that no
                // data is left.
                return 0; //we need to end
            }
        }
        catch(Exception ex)
        {
            ErrorLog("I4", ex.Message);
            // Zero is returned as the end-of-data answer after ErrorLog has queued the redirect.
            return 0; //we need to end
        }
    }

    private void WriteHtmlData(Stream source, Stream destination, bool bPrintMode, bool bRemoveImages)
    {
        try
        {
            FileLog("itemcontents:WriteHtmlData");

            bool bScrubberFailed = false;
            ScrubberMode mode = ScrubberMode.Normal;

            // Print mode takes precedence over image removal; otherwise removeImages chooses
            // between NoImages and Normal.
            if (bPrintMode)
            {
                mode = ScrubberMode.Print;
            }
            else
            {
                mode = bRemoveImages ? ScrubberMode.NoImages : ScrubberMode.Normal;
            }

            //Use the ScrubHelper to scrub the body content
            using (ScrubHelper scrubHelper = new ScrubHelper(mode))
            {
                // Buffers output again while scrubbing, which reverses the Buffer = false set in
                // ProcessStream; the Flush below sends the result.
                Response.BufferOutput = true;

				if (!scrubHelper.ScrubStream(source, destination, out bScrubberFailed))
				{
					FileLog("Warning: Scrubber failed, trying direct...");
					// The fallback reuses the same source and destination streams that the failed
					// scrub used.
					WriteStream(source, destination); //pass it to the browser as escaped text
				}

                Response.Flush();
            }
        }
        catch (Exception ex)
        {
            ErrorLog("I5", ex.Message);
        }
    }

   /// <summary>
   /// Copies inStream to outStream in 1024-byte reads, replacing each of the five HTML-special
   /// ASCII bytes with its entity and writing the runs between them unchanged. Example: the bytes
   /// "a&lt;b" write "a", then "&amp;lt;", set start to 2, and after the loop write "b".
   /// </summary>
   private void WriteStream(Stream inStream, Stream outStream)
    {
        byte[] buffer = new byte[1024];
        FileLog("Starting direct writing...");
        int count = inStream.Read(buffer, 0, buffer.Length);
        while (count > 0)
        {
            int start = 0;
            for (int i = 0; i < count; i++)
            {
                string entity = GetHtmlEntity(buffer[i]);
                if (entity != null)
                {
                    if (i > start)
                    {
                        outStream.Write(buffer, start, i - start);
                    }
                    byte[] entityBytes = Encoding.ASCII.GetBytes(entity);
                    outStream.Write(entityBytes, 0, entityBytes.Length);
                    // Moves start past the replaced byte, so the next run begins after it.
                    start = i + 1;
                }
            }
            // Writes the tail after the last replaced byte, or the whole buffer if no byte was
            // replaced.
            if (count > start)
            {
                outStream.Write(buffer, start, count - start);
            }
            count = inStream.Read(buffer, 0, buffer.Length);
        }
        FileLog("Direct writing ready");
    }

    /// <summary>
    /// Works on single bytes, so only ASCII characters match; the bytes of a UTF-8 multibyte
    /// character are all 0x80 or above and pass through unchanged. Returns null for bytes that need
    /// no escaping.
    /// </summary>
    private static string GetHtmlEntity(byte b)
    {
        switch (b)
        {
            case (byte)'<': return "&lt;";
            case (byte)'>': return "&gt;";
            case (byte)'&': return "&amp;";
            case (byte)'"': return "&quot;";
            case (byte)'\'': return "&#39;";
            default: return null;
        }
    }

    /// <summary>
    /// Reads sois from lPosition to its end into an array sized to sois.Length. Example with a
    /// Length of 100000: the first Read fills all 81920 bytes, which are copied at index 0. The
    /// second returns 18080 bytes, copied through a right-sized temporary to index 81920. The third
    /// returns 0 and ends the loop.
    /// </summary>
    private byte[] GetStreamBytes(Stream sois, long lPosition)
    {
        try
        {
            byte[] byStreamBytes = null;

            if (sois != null)
            {
                byte[] byBytesStream;
                byte[] byBytesStreamBuffer = new byte[BUFFER_SIZE];
                // Starts at 1 so the loop body runs at least once.
                int count = 1;
                byStreamBytes = new byte[sois.Length];
                long iClientBufferIndex = 0;

                // Seeks to the requested start (0 from ProcessStream), so a stream that was
                // already read is still copied from the beginning.
                sois.Position = lPosition;
                while (count > 0)
                {
                    count = sois.Read(byBytesStreamBuffer, 0, BUFFER_SIZE);
                    // If the read count is greater than 0  this can be an increase of the stream size 
                    if (count > 0)
                    {
                        if (count != BUFFER_SIZE)
                        {
                            byBytesStream = new byte[count];
                            Array.Copy(byBytesStreamBuffer, byBytesStream, count);

                            byBytesStream.CopyTo(byStreamBytes, iClientBufferIndex);
                        }
                        else
                        {
                            byBytesStreamBuffer.CopyTo(byStreamBytes, iClientBufferIndex);
                        }

                        iClientBufferIndex = iClientBufferIndex + count;
                    }
                }
            }

            return byStreamBytes;
        }
        catch (Exception ex)
        {
            ErrorLog("I6", ex.Message);
            return null;
        }
    }

}
