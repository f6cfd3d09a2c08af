using System.Web;


namespace SelraNix.Web.Quarantine.Helpers
{
	public static class ScriptsHelper
	{
		public static string EncodeJsString(string str)
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("\"");
			foreach (char c in str)
			{
				switch (c)
				{
					case '\"':
						sb.Append("\\\"");
						break;
					case '\\':
						sb.Append("\\\\");
						break;
					case '\b':
						sb.Append("\\b");
						break;
					case '\f':
						sb.Append("\\f");
						break;
					case '\n':
						sb.Append("\\n");
						break;
					case '\r':
						sb.Append("\\r");
						break;
					case '\t':
						sb.Append("\\t");
						break;
					default:
						int i = (int)c;
						// Character 127 itself passes through unchanged, and a null input throws
						// when the loop starts.
						if (i < 32 || i > 127)
						{
							sb.AppendFormat("\\u{0:X04}", i);
						} else {
							sb.Append(c);
						}
						break;
				}
			}
			sb.Append("\"");

			return sb.ToString();
		}
	}
}
