/*
 * Makes a .bak copy of an .xml file and deletes the original when constructed, then StartFilter
 * rebuilds the .xml from that copy, keeping only printable ASCII (codes 32 to 126) plus tab, line
 * feed and carriage return. Both paths are fixed in the constructor, and StartFilter depends on
 * the backup having been made there. Errors in either step go to the trace output through
 * DebugHelper.LogError instead of being thrown, and StartFilter signals them only by returning
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using LANDETRO.Common;

namespace MEDigest
{
    internal class FileFilter
    {
        private const string CATEGORY = "MEDigest";
        const string FILE_EXT = ".xml";
        const string BACKUP_EXT = ".bak";
        string m_sFile;
        string m_sBackupFile;

        public FileFilter(string sFilePath, string sFileName)
        {
            try
            {
                // Paths are joined by plain concatenation, so sFilePath needs its trailing
                // separator: "data/" and "feed" give "data/feed.xml" and "data/feed.bak".
                m_sFile = sFilePath + sFileName + FILE_EXT;
                m_sBackupFile = sFilePath + sFileName + BACKUP_EXT;
                
                // backup the original file to an another file
                File.Copy(m_sFile, m_sBackupFile, true);
                // delete original file
                File.Delete(m_sFile);

                Trace.WriteLine("File backup is ready", CATEGORY);
            }
            catch (Exception ex)
            {
                // If the copy throws, the delete never runs and the original .xml stays, yet the
                // object is still built with both paths set.
                DebugHelper.LogError(ex, CATEGORY);
            }
        }

        /// <summary>
        /// Returns true only once the whole backup has been read and written out; File.CreateText
        /// replaces any existing .xml, and any exception is logged and yields false.
        /// </summary>
        public bool StartFilter()
        {
            bool result = false;
            try
            {
                Trace.WriteLine("Starting file filtering ...", CATEGORY);

                StreamReader SRdr = new StreamReader(m_sBackupFile);
                StreamWriter SWtr = File.CreateText(m_sFile);

                // Filtering chunk by chunk gives the same text as filtering the whole file, since
                // each character is judged alone and nothing carries across the 1024-character
                // boundary.
                Char[] buffer = new Char[1024];
                int read = 0;

                while ((read = SRdr.Read(buffer, 0, 1024)) > 0)
                {
                    string unknownInput = new string(buffer, 0, read);
                    string validInput = null;
                    FilterNonAsciiCharacters(unknownInput, out validInput);
                    SWtr.Write(validInput);
                }

                SRdr.Close();
                SWtr.Close();

                Trace.WriteLine("File filtering complete ...", CATEGORY);

                result = true;
            }
            catch (Exception ex)
            {
                DebugHelper.LogError(ex, CATEGORY);
            }

            return result;
        }

        private bool FilterNonAsciiCharacters(string unknownInput, out string validInput)
        {
            bool hasChanged = false;
            var characterBuffer = new System.Text.StringBuilder(unknownInput);
            int currentPosition = 0;
            while (currentPosition < characterBuffer.Length)
            {
                // This is a UTF-16 code unit, so 127 and everything above it, accented letters and
                // surrogate halves included, is dropped.
                int currentCharacter = characterBuffer[currentPosition];
                bool isValid =
                    // printable characters
                    (currentCharacter > 31 && currentCharacter < 127)
                    // line breaks and tabs
                    || currentCharacter == 9
                    || currentCharacter == 10
                    || currentCharacter == 13;

                if (!isValid)
                {
                    characterBuffer.Remove(currentPosition, 1);
                    hasChanged = true;
                }
                else
                {
                    currentPosition += 1;
                }
            }
            validInput = characterBuffer.ToString();
            return hasChanged;
        }

        /// <summary>
        /// Reads a stream to its end into an array that starts at initialLength bytes and doubles
        /// when full. Only the single byte read to probe for more data is checked: a control or
        /// non-ASCII value other than tab, LF or CR is traced and stored as a space. Any exception
        /// is traced and yields null.
        /// </summary>
        private byte[] ReadFully(System.IO.Stream stream, int initialLength)
        {
            try
            {
                // If we've been passed an unhelpful initial length, just
                // use 32K.
                if (initialLength < 1)
                {
                    initialLength = 32768;
                }

                byte[] buffer = new byte[initialLength];
                int read = 0;

                int chunk;
                while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += chunk;

                    // If we've reached the end of our buffer, check to see if there's
                    // any more information
                    if (read == buffer.Length)
                    {
                        int nextByte = stream.ReadByte();

                        if (nextByte != -1 && (nextByte < 32 || nextByte > 126))
                        {
                            if (nextByte != 9) // tab
                            {
                                if (nextByte != 10) // LF
                                {
                                    if (nextByte != 13) // CR
                                    {
                                        Trace.WriteLine(String.Concat("An invalid ascii character [", (char)nextByte, "] with number ", nextByte, "was detected!"), CATEGORY);
                                        nextByte = 0x20;
                                    }
                                }
                            }
                        }

                        // End of stream? If so, we're done
                        if (nextByte == -1)
                        {
                            // Data that ends exactly at a full buffer is returned as is, already
                            // the right length.
                            return buffer;
                        }

                        // Nope. Resize the buffer, put in the byte we've just
                        // read, and continue
                        byte[] newBuffer = new byte[buffer.Length * 2];
                        Array.Copy(buffer, newBuffer, buffer.Length);
                        // read equals the old length here, so with initialLength 4 the probe byte
                        // goes to index 4 of the new 8-byte array and read becomes 5.
                        newBuffer[read] = (byte)nextByte;
                        buffer = newBuffer;
                        read++;
                    }
                }

                // Buffer is now too big. Shrink it.
                byte[] ret = new byte[read];
                Array.Copy(buffer, ret, read);
                return ret;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, CATEGORY);
                return null;
            }
        }
    }
}
