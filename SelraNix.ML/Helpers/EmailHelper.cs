using System;
namespace SelraNix.ML.Helpers
{
	/// <summary>
	/// Provides general details about the finer details of email addresses.
	/// </summary>
	[Serializable]
	public class EmailHelper 
	{
		/// <summary>
		/// States of the extraction scan: outside angle brackets, inside "&lt;...&gt;", or inside a
		/// double-quoted run; the quoted state remembers which of the other two to return to.
		/// </summary>
		private enum EXTRACT_STATE
		{
			ES_POSSIBLEEMAILADDRESS,
			ES_EMAILADDRESS,
			ES_QUOTEDSTRING
		}
		private Exception		m_exception;
		/// <summary>
		/// Returns the last error set by a method call.
		/// </summary>
		/// <returns>An exception object describing the error or itself a null reference if successful.</returns>
		public Exception GetException()
		{
			return m_exception;
		}
		/// <summary>
		///  Extracts the email address portion of the recipient.
		/// </summary>
		/// <param name="sFullRecipient"> The user details (full name, email address, domain etc)</param>
		/// <returns>An empty string if unsuccessful.  Call GetException() to get the last error.</returns>
		public string ExtractEmailAddress(string sFullRecipient) 
		{
            // Cleared first so a stale error from an earlier call is never reported for this one.
            m_exception = null;

            // Null or empty input yields an empty string with no exception recorded.
            if (String.IsNullOrEmpty(sFullRecipient))
                return String.Empty;
			
			string sTemp, sOut, sLocalOnlyChars;
			char cCurr, cPrev;
			int nCnt;
			bool bInvalidCharPresent, bStopProcessing, bSuccess;
			EXTRACT_STATE  nState, nOldState;
			bool       bPossibleSpaceInEmailAddress;
			bool       bPossibleTerminationForPossibleEmailAddress;
			bool       bAtSymbolPresent;
			
			try
			{
				sTemp							= "";
				cPrev							= ' ';
				nCnt							= 0;
				bInvalidCharPresent				= false;
				bStopProcessing					= false;
				nState						    = EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;
				nOldState						= EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS;
				bPossibleSpaceInEmailAddress	= false;
				bPossibleTerminationForPossibleEmailAddress	= false;
				bAtSymbolPresent				= false;
				// Characters allowed in an unquoted local part besides letters and digits. The '.'
				// here is never reached, because '.' has its own case above the default branch.
				sLocalOnlyChars					= "!#$%&'*+-/=?^_`{|}~.";

				// The scan ends at the end of the input, on the first invalid character, or on the
				// '>' that closes an angle-bracket address.
				while((nCnt < sFullRecipient.Length) 
					&& (!bStopProcessing && !bInvalidCharPresent))
				{
					cCurr	 = sFullRecipient[nCnt];	
					switch(cCurr)
					{
						case '"':	
							// A closing quote restores the state saved when the quote opened, so
							// "a b"@x.com outside brackets stays a possible address.
							if (nState == EXTRACT_STATE.ES_QUOTEDSTRING)
								nState = nOldState;
							else 
							{
								// A quote after the '@' is rejected, so quoting is only accepted
								// in the local part.
								if (bAtSymbolPresent)
								{
									// Only allow one "@".
									bInvalidCharPresent = true;
								}
								else 
								{
									nOldState	= nState;
									nState		= EXTRACT_STATE.ES_QUOTEDSTRING;
								}
							}
							// Quote characters are kept in the output, so a quoted local part
							// comes back with its quotes.
							sTemp += cCurr;
							break;

						case '<':
							switch(nState)
							{
								case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
									// The "<" signals start of email address portion
									// with optional alias/name and/or domain prefix part.
									sTemp							= "";
									bPossibleSpaceInEmailAddress	= false;
									bAtSymbolPresent				= false;
									nState							= EXTRACT_STATE.ES_EMAILADDRESS;
									break;
								
								case EXTRACT_STATE.ES_EMAILADDRESS:
									// Currently processing email address portion.
									// This shouldn't be in the middle of the email address.
									bInvalidCharPresent				= true;
									break;

								case EXTRACT_STATE.ES_QUOTEDSTRING:
									sTemp							+= cCurr;
									break;
							}
							break;

						case '>':
							switch(nState)
							{
								case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
									// ">" is illegal if encountered here.
									bInvalidCharPresent				= true;
									break;

								// Reaching '>' in this state ends the scan and keeps what was
								// gathered between the brackets.
								case EXTRACT_STATE.ES_EMAILADDRESS:
									// "<" which is just before this occurred
									// and therefore this portion of the string is processed
									// processing done and we can stop.
									bInvalidCharPresent				= false;
									bStopProcessing					= true;
									break;

								case EXTRACT_STATE.ES_QUOTEDSTRING:
									sTemp							+= cCurr;
									break;
							}
							break;

						case '@':
							switch(nState)
							{
								// Inside quotes an '@' is neither counted nor rejected, so
								// "a@b"@x.com holds one counted '@'.
								case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
								case EXTRACT_STATE.ES_EMAILADDRESS:
									if (bAtSymbolPresent || cPrev == '.')
									{
										// There can only be one '@', and the local part cannot
										// end with '.'.
										// Another such is an error.
										bInvalidCharPresent				= true;
									} 
									else 
									{
										// All good if only one is present.
										// Note that the email address now effectively starts.
										bAtSymbolPresent				= true;
									}
									break;
							}
							// Add all '@'.  The error condition means we stop processing anyway.
							sTemp									+= cCurr;	
							break;

						case '.':
							// These dot checks run in every state, including inside angle brackets
							// and quotes; only the ".." and "@." rules are skipped inside quotes.
							if (nState != EXTRACT_STATE.ES_QUOTEDSTRING && cPrev == '.')
							{
								// local_part or domain could not have '..' or more.
								bInvalidCharPresent					= true;
							}
							else if (nState != EXTRACT_STATE.ES_QUOTEDSTRING && cPrev == '@')
							{
								// local_part or domain could not have start with '.'.
								bInvalidCharPresent					= true;
							}
							else if(sTemp.Length == 0 || nCnt == sFullRecipient.Length - 1 || sFullRecipient[nCnt + 1] == '>')
							{
								// Dot at start or end, of the string or of the bracketed address.
								bInvalidCharPresent					= true;
							}
							else
								sTemp								+= cCurr;					
							break;

						case ' ':
							switch(nState)
							{
								case EXTRACT_STATE.ES_QUOTEDSTRING:
									sTemp							+= cCurr;
									break;

								case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
									// Could be an name containing spaces or part
									// of an email address.  Continue and see.
									sTemp							+= cCurr;
									bPossibleSpaceInEmailAddress	= true;
									break;

								case EXTRACT_STATE.ES_EMAILADDRESS:
									// This shouldn't be here.  Error.
									bInvalidCharPresent				= true;
									break;
							}
							break;

						default:
							// Check if our state suggests we've started a "possible email address"
							// or are currently in one and don't allow invalid characters.

							switch(nState)
							{
								case EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS:
								case EXTRACT_STATE.ES_EMAILADDRESS:
									if(	(cCurr >= 'a' && cCurr <= 'z')
										||
										(cCurr >= 'A' && cCurr <= 'Z')
										||
										(cCurr >= '0' && cCurr <= '9'))
									{
										// Accept...as-is.
										// These are always allowed as-is.
										// Local part may or may not require quotes.
										sTemp								+= cCurr;
										// Any letter or digit clears the pending-termination flag
										// set by a dot.
										bPossibleTerminationForPossibleEmailAddress = false;
										
									}
									else if (sLocalOnlyChars.IndexOf(cCurr) != -1)
									{
										// Accept...as-is.
										// All special chars, but for email local part only.
										sTemp								+= cCurr;

										if (cCurr == '.')
										{
											// This can only be encountered in the local part.
											// Two in a row can occur but will be stopped by next preceding checks
											// on the next loop.
											if (!bPossibleTerminationForPossibleEmailAddress)
												bPossibleTerminationForPossibleEmailAddress	= true;
											else
											{
												// A "." at the end of the local which is now
												// in the middle of the string.
												// Therefore an error.
												bInvalidCharPresent				= true;
											}
				
										}
										else if (bPossibleTerminationForPossibleEmailAddress)
										{
											// A special character other than '.' also clears the
											// pending-termination flag.
											bPossibleTerminationForPossibleEmailAddress = false;
										}										
									}
									else if (nState == EXTRACT_STATE.ES_POSSIBLEEMAILADDRESS)
									{
										// Could be part of a display name before "<", such as
										// "Smith, John <j@x.com>": like a space, it fails the
										// result unless a "<" follows.
										bPossibleSpaceInEmailAddress	= true;
									}
									else
									{
										// Error...
										bInvalidCharPresent				= true;
									}
									break;

								case EXTRACT_STATE.ES_QUOTEDSTRING:
									// Accept everything 
									sTemp									+= cCurr;
									break;
							}
							break;
					}

					// cPrev drives the ".." and "@." checks on the next character, so it must be
					// updated after every character, including rejected ones.
					nCnt++;
					cPrev = cCurr;
				}
			
				// bAtSymbolPresent                       Needs to be True if email address i.e. performed correctly.
				bSuccess = (!bInvalidCharPresent && !bPossibleSpaceInEmailAddress && bAtSymbolPresent
					&& (nState != EXTRACT_STATE.ES_QUOTEDSTRING));
     
		
				if (!bSuccess)
					sOut = string.Empty;
				else
					sOut = sTemp;
			}
			catch(Exception ex)
			{
				// Just to be sure.
				m_exception		= ex;
				// On any exception the caller sees an empty string and can read the cause through
				// GetException().
				sOut			= string.Empty;
			}
			
			return sOut;
		}
	}
}
