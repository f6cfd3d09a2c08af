using System;
using System.IO;
using SelraNix.ML.QAS.Plugins.webref;
using EWS = SelraNix.ML.AST.EWSPFolders.EWS;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// Saves a message in a folder of the bound mailbox.
	/// </summary>
	public class WSCreateHelper
	{
		private readonly ExchangeServiceBinding m_binding;

		public WSCreateHelper(ExchangeServiceBinding binding)
		{
			m_binding = binding;
		}

		/// <summary>Saves the raw message file in the folder; throws when Exchange refuses it.</summary>
		public void CreateItemFromMIME(string rawEmlPath, FolderIdType folder)
		{
			EWS.CreateItemType request = new EWS.CreateItemType();
			request.MessageDisposition = EWS.MessageDispositionType.SaveOnly;
			request.MessageDispositionSpecified = true;
			request.SavedItemFolderId = new EWS.TargetFolderIdType { Item = folder };
			EWS.MessageType message = new EWS.MessageType();
			message.MimeContent = new EWS.MimeContentType { Value = Convert.ToBase64String(File.ReadAllBytes(rawEmlPath)) };
			request.Items = new EWS.NonEmptyArrayOfAllItemsType { Items = new EWS.ItemType[] { message } };
			EWS.ResponseMessageType response = m_binding.CreateItem(request).ResponseMessages.Items[0];
			if (response.ResponseClass != EWS.ResponseClassType.Success)
				throw new Exception("CreateItem failed with response code: " + response.ResponseCode);
		}
	}
}
