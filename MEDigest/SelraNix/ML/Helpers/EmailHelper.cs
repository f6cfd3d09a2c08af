/*
 * Pulls a bare email address out of a recipient string, such as a display name followed by an
 * address in angle brackets, in one left-to-right scan driven by three states: outside brackets,
 * inside brackets and inside double quotes. Input breaking any rule yields an empty string, and an
 * exception is also turned into an empty result and kept for GetException until the next call.
 */
using System;

namespace SelraNix.ML.Helpers
{
    [Serializable]
    public class EmailHelper
    {
        private Exception m_exception;

        public Exception GetException()
        {
            return m_exception;
        }

        private enum EXTRACT_STATE
        {
            ES_POSSIBLEEMAILADDRESS = 0,
            ES_EMAILADDRESS,
            ES_QUOTEDSTRING
        }

        public string ExtractEmailAddress(string sFullRecipient)
        {
            // Cleared first so GetException never reports an exception left from an earlier call.
            m_exception = null;
            if (string.IsNullOrEmpty(sFullRecipient))
                return string.Empty;
            try
            {
                String m_sBuilder = "";
                char currChar, prevChar = ' ';
                int nIndex = 0;
                // cankeepBreaking marks the input as rejected and firstcharspace marks a closing
                // '>' inside brackets; either ends the loop, but only the first empties the
                // result.
                bool cankeepBreaking = false, firstcharspace = false;
                EXTRACT_STATE state = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;
                // Remembers the state a double quote interrupted so the closing quote can return
                // to it.
                EXTRACT_STATE savedState = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;
                bool hasDot = false, spacebetweenemail = false, atsignfound = false;
                String specialchars = "!#$%&'*+-/=?^_`{|}~.";
                while (nIndex < sFullRecipient.Length && !cankeepBreaking && !firstcharspace)
                {
                    currChar = sFullRecipient[nIndex];
                    switch (currChar)
                    {
                        // Quotes toggle quoted mode and are kept in the result; a quote opening
                        // after an '@' rejects the input.
                        case '\"':
                            if (state == EXTRACT_STATE.ES_QUOTEDSTRING)
                                state = savedState;
                            else if (atsignfound)
                                cankeepBreaking = true;
                            else
                            {
                                savedState = state;
                                state = EXTRACT_STATE.ES_QUOTEDSTRING;
                            }
                            m_sBuilder += currChar;
                            break;
                        case '<':
                            switch (state)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    m_sBuilder = "";
                                    spacebetweenemail = false;
                                    atsignfound = false;
                                    state = EXTRACT_STATE.ES_EMAILADDRESS;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    cankeepBreaking = true;
                                    break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    m_sBuilder += currChar;
                                    break;
                            }
                            break;
                        case '>':
                            switch (state)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    // A '>' with no earlier '<' rejects the input, while one
                                    // closing the brackets ends the scan with the address kept.
                                    cankeepBreaking = true;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    cankeepBreaking = false;
                                    firstcharspace = true;
                                    break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    m_sBuilder += currChar;
                                    break;
                            }
                            break;
                        case '@':
                            switch (state)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // A second '@' outside quotes rejects the input; inside quotes
                                    // an '@' is copied but not counted.
                                    if (atsignfound) cankeepBreaking = true;
                                    else atsignfound = true;
                                    break;
                            }
                            m_sBuilder += currChar;
                            break;
                        case '.':
                            // Outside quotes a dot right after another dot or after '@' is
                            // rejected, and a dot as the first or last character of the whole
                            // input is rejected even in quotes, so "a@.b" and "a@b." both give an
                            // empty string.
                            if (state != EXTRACT_STATE.ES_QUOTEDSTRING && prevChar == '.'
                                || state != EXTRACT_STATE.ES_QUOTEDSTRING && prevChar == '@'
                                || nIndex == 0 || nIndex == sFullRecipient.Length - 1)
                            {
                                cankeepBreaking = true;
                            }
                            else
                            {
                                m_sBuilder += currChar;
                            }
                            break;
                        case ' ':
                            switch (state)
                            {
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    m_sBuilder += currChar;
                                    break;
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    m_sBuilder += currChar;
                                    // An unbracketed space is only recorded, since a later '<' can
                                    // show it belonged to a display name; inside brackets a space
                                    // rejects at once.
                                    spacebetweenemail = true;
                                    break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    cankeepBreaking = true;
                                    break;
                            }
                            break;
                        default:
                            switch (state)
                            {
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    m_sBuilder += currChar;
                                    break;
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // Outside quotes only ASCII letters, digits and the listed
                                    // special characters are kept; anything else, such as a comma,
                                    // rejects the input.
                                    if ((currChar >= 'a' && currChar <= 'z') || (currChar >= 'A' && currChar <= 'Z') || (currChar >= '0' && currChar <= '9'))
                                    {
                                        m_sBuilder += currChar;
                                        if (hasDot) hasDot = !hasDot;
                                    }
                                    else if (specialchars.IndexOf(currChar) != -1)
                                    {
                                        m_sBuilder += currChar;

                                        if (currChar == '.')
                                        {
                                            if (!hasDot) hasDot = true;
                                            else cankeepBreaking = true;
                                        }
                                        else if (hasDot) hasDot = !hasDot;
                                    }
                                    else cankeepBreaking = true;
                                    break;
                            }
                            break;
                    }
                    prevChar = currChar;
                    nIndex++;
                }
                if (cankeepBreaking || spacebetweenemail || !atsignfound || state == EXTRACT_STATE.ES_QUOTEDSTRING)
                    m_sBuilder = string.Empty;

                return m_sBuilder;
            }
            catch (System.Exception ex)
            {
                // The exception is kept for GetException instead of being thrown.
                m_exception = ex;
                return string.Empty;
            }
        }
    }
}
