/*
 * Carries one forward's message id, sender, recipient, subject, raw file path and ALK; every field
 * starts empty.
 */
namespace SelraNix.ML.QAS.Plugins
{
	internal class ForwardMailInfoClass
	{
		public string			MessageId			= "";
        public string           FwdSender           = "";
		public string			FwdRecipient		= "";
		public string			FwdSubject			= "";
		public string			RawDataFullPath		= "";
		public string			ALK					= "";

		public ForwardMailInfoClass()
		{
		}
	}
}
