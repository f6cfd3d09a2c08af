using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Text.RegularExpressions;
using SelraNix.ML.QAS;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// Holds some information for this action
	/// </summary>
	class SaveToDiskInfoClass
	{
		public string Filename;
		public string Folder;
		public string RawDataFullPath="";
		public string Subject="";
		public string Sender="";
		public Array Recipients;
	}

	/// <summary>
	/// This plugin saves the message raw data into a file. It can
	/// run as CURRENT action or as GLOBAL action. For the CURRENT action the output
	/// file is saved to the path specified by the MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER
	/// property. For the GLOBAL action the property MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER
	/// is used to get the path & folder.
	/// </summary>
	public sealed class SaveToDiskPlugin: IPlugin
	{
		private readonly int ACTIONID = ItemSchema.MES_ACTION_SAVE_TO_FOLDER;
		private const int MAX_PATH = 260;
		private const string CATEGORY = "QAS.SaveToDisk";
		private const string DIVIDER = "==========================================================================";
		private IHost m_host;
		private string m_sMiddleQueue="";
		private string m_sProductPath="";

		/// <summary>
		/// Called by QAS when the plugin instance is loaded and initialized off QAS
		/// </summary>
		/// <param name="Host">Plugin host interface</param>
		/// <returns>Success/failure indication</returns>
		public bool Init(IHost Host)
		{
			Trace.WriteLine(string.Format("SaveToDiskPlugin [PluginId:{0}] initialized.", ACTIONID),
				CATEGORY);
			m_host = Host;
			m_sProductPath=ConfigurationManager.AppSettings["ProductPath"];
			m_sMiddleQueue=ConfigurationManager.AppSettings["AntispamMiddleQueuePath"];
			if (string.IsNullOrEmpty(m_sProductPath))
			{
				Trace.WriteLine("ERROR: ProductPath is not set", CATEGORY);
				return false;
			}
			if (string.IsNullOrEmpty(m_sMiddleQueue))
			{
				m_sMiddleQueue=Path.Combine(m_sProductPath, "MiddleQueue");
			}
            //We need to make sure these paths end in \
			if (!m_sProductPath.EndsWith("\\")) m_sProductPath+="\\";
			if (!m_sMiddleQueue.EndsWith(Path.DirectorySeparatorChar.ToString())) m_sMiddleQueue+=Path.DirectorySeparatorChar;
			Trace.WriteLine("Product path = <"+m_sProductPath+">", CATEGORY);
			Trace.WriteLine("MiddleQueue path = <"+m_sMiddleQueue+">", CATEGORY);
			return true;
		}

		/// <summary>
		/// Called by QAS to shut down the plugin instance off QAS
		/// </summary>
		/// <returns>Success/failure indication</returns>
		public bool Uninit()
		{
			Trace.WriteLine("SaveToDiskPlugin uninitialized.", CATEGORY);
			return true;
		}

		/// <summary>
		/// Called by QAS framework to do the actual processing of the input item
		/// </summary>
		/// <param name="item">Item to process</param>
		/// <param name="infringedRules">Infringed rules</param>
		/// <param name="flags">In: Input flags. Out: Output flags</param>
		/// <returns>Success/failure indication</returns>
		public bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags)
		{
			try
			{
				// The output flags are always reset to zero, even when neither action applies or
				// an exception is caught below.
				flags=PluginFlags.PLUGIN_NONE;
				bool ShouldContinue=true;
				string msgid=Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
				int lActions=Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
				int lGlbActions;
				bool doGlobal;
				SaveToDiskInfoClass SDI;
				// The whole ACTIONID mask must be present in the current actions. A partial
				// overlap does not count as a match.
				if ((lActions & ACTIONID)==ACTIONID)
				{
					Trace.WriteLine(DIVIDER, CATEGORY);
					// If the current action ran, the divider has already been written. This flag
					// stops the global branch from writing it a second time for the same message.
					ShouldContinue=false;
					Trace.WriteLine(string.Format("------- Message-Id {0} is getting processed for CURRENT action -------", msgid), CATEGORY);
					SDI=GetCurrentActionProperties(item);
					if (SDI!=null)
					{
						if (ExecuteAction(SDI))
						{
							//Remove our action from the current actions bitmask
							Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
							// Subtracting is only correct because the test above proved the bits
							// are set. If ACTIONID ever spans several bits, this still clears
							// exactly those bits, because all of them were checked to be present.
							lActions-=ACTIONID;
							item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]=lActions;
						}
					}
				}
				doGlobal=Convert.ToBoolean(item.Properties[ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION]);
				// The global action is only considered when the trigger property converts to true.
				// A missing property converts to false here, so processing ends successfully
				// without checking the global bitmask.
				if (!doGlobal) return true;
				lGlbActions=Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION]);
				if ((lGlbActions & ACTIONID)==ACTIONID)
				{
					if (ShouldContinue) Trace.WriteLine(DIVIDER, CATEGORY);
					Trace.WriteLine(string.Format("------- Message-Id {0} is getting processed for GLOBAL action -------", msgid), CATEGORY);
					//Take the action
					SDI=GetGlobalActionProperties(item);
					if (SDI!=null)
					{
						if (ExecuteAction(SDI))
						{
							//Remove the action bit from the actions bitmask
							Trace.WriteLine("Removing action from the global actions flag...", CATEGORY);
							// The global bitmask is updated only after the copy succeeded. A
							// failed save leaves the bit set, so the action stays pending on the
							// item.
							lGlbActions-=ACTIONID;
							item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION]=lGlbActions;
						}
					}
				}
				return true;
			}
			catch(Exception E)
			{
				// Any exception is logged and reported as failure. Action bits that were cleared
				// before the exception stay cleared on the item.
				Trace.WriteLine("ERROR: "+E.Message, CATEGORY);
				return false;
			}
		}


		/// <summary>
		/// Builds the save details for the current action. It returns null if any required property
		/// is missing or empty, and then the action is not executed. Subject, sender and recipients
		/// are required even though the copy itself only uses the path fields.
		/// </summary>
		private SaveToDiskInfoClass GetCurrentActionProperties(Item item)
		{
			try
			{
				SaveToDiskInfoClass SDI = new SaveToDiskInfoClass();
				//Get filename and folder
				Trace.WriteLine("Getting filename and folder...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER]==null)
				{
					Trace.WriteLine("ERROR: MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER="+
						"null", CATEGORY);
					return null;
				}
				string fullpath=Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER]).Trim();
				if (fullpath.Length==0)
				{
					Trace.WriteLine("ERROR: MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER is empty", CATEGORY);
					return null;
				}
				SDI.Filename=Path.GetFileName(fullpath);
				SDI.Folder=Path.GetDirectoryName(fullpath);
				// A path with no directory part, such as "out.eml", gives an empty folder and is
				// rejected here. A path ending in a separator, such as "C:\dir\", gives an empty
				// filename and is also rejected.
				if (string.IsNullOrEmpty(SDI.Filename) || string.IsNullOrEmpty(SDI.Folder))
				{
					Trace.WriteLine("ERROR: Filename/Folder is empty", CATEGORY);
					return null;
				}
				Trace.WriteLine("Filename: "+SDI.Filename, CATEGORY);
				Trace.WriteLine("Folder: "+SDI.Folder, CATEGORY);
				string sText="";
				//Get raw data full path
				Trace.WriteLine("Getting raw data filename...", CATEGORY);
				if (item.Properties[ItemSchema.PROPID_ItemRawDataFile]==null)
				{
					Trace.WriteLine("ERROR: Raw data filename not found!", CATEGORY);
					return null;
				}
				sText=item.Properties[ItemSchema.PROPID_ItemRawDataFile].ToString();
				Trace.WriteLine("Raw filename = <"+sText+">", CATEGORY);
				// The raw data file name is resolved against the middle queue folder, not against
				// the item's own location.
				SDI.RawDataFullPath=m_sMiddleQueue+sText;
				//Get subject
				Trace.WriteLine("Getting subject...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]==null)
				{
					Trace.WriteLine("ERROR: Subject not found!", CATEGORY);
					return null;
				}
				SDI.Subject=Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
				Trace.WriteLine("Subject: "+SDI.Subject, CATEGORY);
				//Get sender
				Trace.WriteLine("Getting sender...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER]==null)
				{
					Trace.WriteLine("ERROR: Sender not found!", CATEGORY);
					return null;
				}
				Array SendersList=(Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
				// Each element is cast to string, so a non-string entry throws and the whole
				// lookup returns null. Every entry that contains '@' is appended with no separator
				// between them.
				foreach (string sender in SendersList)
					if (sender.IndexOf('@')>-1) SDI.Sender+=sender.Trim();
				Trace.WriteLine("Sender = <"+SDI.Sender+">", CATEGORY);
				//Get recipients
				Trace.WriteLine("Getting the recipients list...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST]==null)
				{
					Trace.WriteLine("ERROR: Recipients not found!", CATEGORY);
					return null;
				}
				SDI.Recipients=(Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
				Trace.WriteLine("MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST found.", CATEGORY);
				return SDI;
			}
			catch (Exception E)
			{
				// Any conversion or cast failure is treated the same as a missing property. The
				// action is skipped, and its bit stays set.
				Trace.WriteLine("ERROR: "+E.Message, CATEGORY);
				return null;
			}
		}
	
	
		/// <summary>
		/// This mirrors GetCurrentActionProperties. The only difference is the property that
		/// supplies the destination path.
		/// </summary>
		private SaveToDiskInfoClass GetGlobalActionProperties(Item item)
		{
			try
			{
				SaveToDiskInfoClass SDI = new SaveToDiskInfoClass();
				//Get filename and folder
				Trace.WriteLine("Getting filename & folder from the global action details...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER]==null)
				{
					Trace.WriteLine("ERROR: MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER="+
						"null", CATEGORY);
					return null;
				}
				string fullpath=Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER]).Trim();
				if (fullpath.Length==0)
				{
					Trace.WriteLine("ERROR: MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER is empty", CATEGORY);
					return null;
				}
				SDI.Filename=Path.GetFileName(fullpath);
				SDI.Folder=Path.GetDirectoryName(fullpath);
				if (string.IsNullOrEmpty(SDI.Filename) || string.IsNullOrEmpty(SDI.Folder))
				{
					Trace.WriteLine("ERROR: Filename/Folder is empty", CATEGORY);
					return null;
				}
				Trace.WriteLine("Filename: "+SDI.Filename, CATEGORY);
				Trace.WriteLine("Folder: "+SDI.Folder, CATEGORY);
				string sText="";
				//Get raw data full path
				Trace.WriteLine("Getting raw data filename...", CATEGORY);
				if (item.Properties[ItemSchema.PROPID_ItemRawDataFile]==null)
				{
					Trace.WriteLine("ERROR: Raw data filename not found!", CATEGORY);
					return null;
				}
				sText=item.Properties[ItemSchema.PROPID_ItemRawDataFile].ToString();
				Trace.WriteLine("Raw filename = <"+sText+">", CATEGORY);
				SDI.RawDataFullPath=m_sMiddleQueue+sText;
				//Get subject
				Trace.WriteLine("Getting subject...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]==null)
				{
					Trace.WriteLine("ERROR: Subject not found!", CATEGORY);
					return null;
				}
				SDI.Subject=Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
				Trace.WriteLine("Subject: "+SDI.Subject, CATEGORY);
				//Get sender
				Trace.WriteLine("Getting sender...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER]==null)
				{
					Trace.WriteLine("ERROR: Sender not found!", CATEGORY);
					return null;
				}
				Array SendersList=(Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
				foreach (string sender in SendersList)
					if (sender.IndexOf('@')>-1) SDI.Sender+=sender.Trim();
				Trace.WriteLine("Sender = <"+SDI.Sender+">", CATEGORY);
				//Get recipients
				Trace.WriteLine("Getting the recipients list...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST]==null)
				{
					Trace.WriteLine("ERROR: Recipients not found!", CATEGORY);
					return null;
				}
				SDI.Recipients=(Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
				Trace.WriteLine("MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST found.", CATEGORY);
				return SDI;
			}
			catch (Exception E)
			{
				Trace.WriteLine("ERROR: "+E.Message, CATEGORY);
				return null;
			}
		}


		/// <summary>
		/// Copies the raw message file to the cleaned target path. It returns true only when the
		/// copy completes.
		/// </summary>
		private bool ExecuteAction(SaveToDiskInfoClass sd)
		{
			//Clean up from invalid filename and path chars
			string outfname=CleanFromInvalidFileNameChars(sd.Filename);
			// The folder is cleaned only of invalid path characters. Separators and the drive
			// colon stay valid, so the directory structure is kept. The filename, by contrast,
			// goes through the stricter file name filter.
			string outfolder=CleanFromInvalidPathChars(sd.Folder);
			string outpath=Path.Combine(outfolder, outfname);
			Trace.WriteLine("Saving file to ["+outpath+"]", CATEGORY);
			try
			{
				//Make sure the folder exists...
				Directory.CreateDirectory(outfolder);
				// Overwrite is set to true, so an existing file at the target is replaced without
				// warning.
				File.Copy(sd.RawDataFullPath, outpath, true);
				return true;
			}
			catch (Exception E)
			{
				Trace.WriteLine("ERROR: ExecuteAction()] "+E.Message, CATEGORY);
				return false;
			}
		}

		/// <summary>
		/// Clean the sText from invalid file name characters
		/// </summary>
		/// <param name="sText">Input string</param>
		/// <returns>Output cleaned string</returns>
		private string CleanFromInvalidFileNameChars(string sText)
		{
			//Get a string with invalid filename chars
			string badfileChars=new string(Path.GetInvalidFileNameChars());
			//Need to escape the '\' (backslash) char in the string if it is
			//used as part of the pattern we match
			badfileChars="["+badfileChars.Replace(@"\", @"\\")+"]";
			//Now class the invalid chars into a string
			Regex reg = new Regex(badfileChars);
			//Replace the invalid chars with _
			return reg.Replace(sText, "_");
		}

		/// <summary>
		/// Clean the sText from invalid path characters
		/// </summary>
		/// <param name="sText">Input string</param>
		/// <returns>Output cleaned string</returns>
		private string CleanFromInvalidPathChars(string sText)
		{
			//Get a string with invalid path chars
			string badpathChars=new string(Path.GetInvalidPathChars());
			// Only the backslash is escaped before going into the character class. Escaping it
			// keeps a literal '\' from escaping whatever character follows it in the pattern.
			badpathChars="["+badpathChars.Replace(@"\", @"\\")+"]";
			//Class the invalid chars into a string
			Regex reg = new Regex(badpathChars);
			//Replace the invalid chars with _
			return reg.Replace(sText, "_");
		}
	}
}
