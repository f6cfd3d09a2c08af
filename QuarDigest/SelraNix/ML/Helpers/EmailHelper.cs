using System;

namespace SelraNix.ML.Helpers
{
    [Serializable]
    public class EmailHelper
    {
        /// <summary>
        /// States of the extraction scan; a quote always returns to the state that was active
        /// before it opened.
        /// </summary>
        enum EXTRACT_STATE
        {
            ///
            /// This is the state where parsing is still undetermined. This is because the start token of a valid email
            /// address string is still unknown. This can be any character. Valid email contiguous string we
            /// could potentially see starts with  " < or any number or letter.
            ///
            ES_POSSIBLEEMAILADDRESS = 0,
            //
            //Valid email internet addresses are enclosed within < and > like <johndoe@example.com>
            //
            ES_EMAILADDRESS = 1,
            //
            //Valid email internet addresses like "John Doe <johndoe@example.com>" may come in as "John Doe".
            //
            ES_QUOTEDSTRING = 2
        };

        private Exception m_exception = null;

        /// <summary>
        /// Returns the exception caught by the last ExtractEmailAddress call, or null if that call
        /// did not fail.
        /// </summary>
        public Exception GetException()
        {
            return m_exception;
        }

        /// <summary>
        /// This function will extract an email address found within an arbitrary text. The email address
        /// can be fully qualified e.g., John Doe <johndoe@example.com> or it can also be just a bare
        /// email address like johndoe@example.com
        /// </summary>
        /// <param name="sFullRecipient">Email address or string containing an email address</param>
        /// <returns>Returns the email value if a valid email can be found. Or empty string if an email
        /// address cannot be found</returns>
        public string ExtractEmailAddress(string sFullRecipient)
        {
            // Cleared on every call so a failure is never reported for a later successful call.
            m_exception = null;

            if (string.IsNullOrEmpty(sFullRecipient))
            {
                return string.Empty;
            }

            string sExtractedEmailAddress;

            try
            {
                sExtractedEmailAddress = "";

                char cChar;
                char cPreviousChar = ' ';
                int nPos = 0;
                bool bHaveFoundFinalChar = false, bDoNotIncludeCurrentChar = false;
                EXTRACT_STATE eState = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;

                //We need to remember the previous state in the case where we need to do a state
                //check within the state EXTRACT_STATE.ES_QUOTEDSTRING
                EXTRACT_STATE ePreviousState = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;

                bool bAtSymbolFoundForThisState = false;
                bool bSpaceSymbolFoundForThisState = false;
                bool bFoundAtSymbol = false;
                //
                //Characters that are valid for extracting email address. According to RFC 5322
                //See http://en.wikipedia.org/wiki/Email_address
                string sValidCharactersForSymbol = "!#$%&'*+-/=?^_`{|}~.";

                // The scan stops at the closing '>' or at the first rejected character; a
                // rejection makes the whole result empty.
                for (nPos = 0; nPos < sFullRecipient.Length && bHaveFoundFinalChar == false && bDoNotIncludeCurrentChar == false; nPos++)
                {
                    cChar = sFullRecipient[nPos];

                    switch (cChar)
                    {
                        case '\"': //quote symbol
                            if (eState == EXTRACT_STATE.ES_QUOTEDSTRING)
                            {
                                // A closing quote restores the state that was saved when the quote
                                // opened.
                                eState = ePreviousState;
                            }
                            else if (bFoundAtSymbol == true)
                            {
                                // A quote after the '@' outside a quoted string rejects the input.
                                bDoNotIncludeCurrentChar = true;
                            }
                            else
                            {
                                ePreviousState = eState;
                                eState = EXTRACT_STATE.ES_QUOTEDSTRING;
                            }
                            // Quote characters are kept in the result, e.g. "\"a b\"@x.com" is
                            // returned with its quotes.
                            sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                        break;

                        case '<': //starting with left arrow symbol
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    sExtractedEmailAddress = "";
                                    bSpaceSymbolFoundForThisState = false;
                                    bFoundAtSymbol = false;
                                    eState = EXTRACT_STATE.ES_EMAILADDRESS;
                                break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // A second '<' inside an angle-bracketed address rejects the
                                    // input.
                                    bDoNotIncludeCurrentChar = true;
                                break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                break;
                            }
                        break;

                        case '>': //ending with right arrow symbol
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    // A '>' with no opening '<' rejects the input.
                                    bDoNotIncludeCurrentChar = true;
                                break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    bDoNotIncludeCurrentChar = false;
                                    // Anything after the closing '>' is ignored.
                                    bHaveFoundFinalChar = true;
                                break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                break;
                            }
                        break;

                        case '@':
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // Only one '@' is allowed outside quotes. An '@' inside a
                                    // quoted string is kept but not counted.
                                    if (bFoundAtSymbol == true)
                                    {
                                        bDoNotIncludeCurrentChar = true;
                                    }
                                    else
                                    {
                                        bFoundAtSymbol = true;
                                    }
                                break;
                            }
                            sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                        break;

                        case '.': //dot symbol

                            //Fix for dot symbol where it can be:
                            //1. singular on its own where it is not enclosed within quotes
                            //2. existing right at the beginning of the string
                            //3. existing right at the end of the string
                            if ((eState != EXTRACT_STATE.ES_QUOTEDSTRING && cPreviousChar == '.') ||
                                (eState != EXTRACT_STATE.ES_QUOTEDSTRING && cPreviousChar == '@') ||
                                (nPos == 0 || nPos == (sFullRecipient.Length - 1)))
                            {
                                bDoNotIncludeCurrentChar = true;
                            }
                            else
                            {
                                sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                            }
                        break;

                        case ' ':
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                break;
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                    sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                    bSpaceSymbolFoundForThisState = true;
                                break;
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // Spaces are not allowed between '<' and '>'.
                                    bDoNotIncludeCurrentChar = true;
                                break;
                            }
                        break;

                        default: //another symbol

                            //Fix for email address where most characters are numbers
                            switch (eState)
                            {
                                case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
                                case EXTRACT_STATE.ES_EMAILADDRESS:
                                    // Only ASCII letters and digits pass. Other letters, such as
                                    // accented ones, reject the input.
                                    if ((cChar >= 'a' && cChar <= 'z') ||
                                (cChar >= 'A' && cChar <= 'Z') ||
                                (cChar >= '0' && cChar <= '9'))
                                    {
                                        sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                        if (bAtSymbolFoundForThisState == true)
                                        {
                                            bAtSymbolFoundForThisState = !bAtSymbolFoundForThisState;
                                        }
                                    }
                                    else if (sValidCharactersForSymbol.IndexOf(cChar) != -1)
                                    {
                                        sExtractedEmailAddress = sExtractedEmailAddress + cChar;

                                        //dot symbol
                                        if (cChar == '.')
                                        {
                                            if (bAtSymbolFoundForThisState == false)
                                            {
                                                bAtSymbolFoundForThisState = true;
                                            }
                                            else
                                            {
                                                bDoNotIncludeCurrentChar = true;
                                            }
                                        }
                                        else
                                        {
                                            if (bAtSymbolFoundForThisState == true)
                                            {
                                                bAtSymbolFoundForThisState = !bAtSymbolFoundForThisState;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any character that is neither alphanumeric nor in the
                                        // allowed symbol set rejects the input, unless it is
                                        // inside quotes.
                                        bDoNotIncludeCurrentChar = true;
                                    }
                                break;
                                case EXTRACT_STATE.ES_QUOTEDSTRING:
                                    sExtractedEmailAddress = sExtractedEmailAddress + cChar;
                                break;
                            }
                        break;
                    }
                    cPreviousChar = cChar;
                }

                //Fix for false email where multiple at symbols are being found.
                //Other scenario that needs to be checked for is quoted string with no closing quote
                if (bDoNotIncludeCurrentChar == true || bSpaceSymbolFoundForThisState == true ||
                    bFoundAtSymbol == false || eState == EXTRACT_STATE.ES_QUOTEDSTRING)
                {
                    sExtractedEmailAddress = string.Empty;
                }
            }
            catch (Exception exception)
            {
                // Exceptions are not rethrown. They are kept for GetException and the caller gets
                // an empty string.
                m_exception = exception;
                sExtractedEmailAddress = string.Empty;
            }

            return sExtractedEmailAddress;
        }
    }
}
