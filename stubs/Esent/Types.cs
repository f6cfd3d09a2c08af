// Stand-in for the Windows ESE database engine (esent.dll) and the product's managed wrapper of it:
// the enums and structures its callers use, with ESE's values.
using System.Runtime.InteropServices;

namespace ESE
{
	public enum JET_GRBIT
	{
		None = 0,
		LazyFlush = 0x1,
		WaitLastLevel0Commit = 0x2,
		IndexTuples = 0x1000
	}

	public enum JET_coltyp
	{
		Long = 4,
		DateTime = 8,
		Binary = 9,
		Text = 10,
		LongBinary = 11,
		LongText = 12
	}

	/// <summary>
	/// Column types as the quarantine's field table gives them; Text2 marks its Unicode columns.
	/// </summary>
	public enum JetColtyp
	{
		Long = JET_coltyp.Long,
		LongDateTime = JET_coltyp.DateTime,
		Text = JET_coltyp.Text,
		Text2 = 210
	}

	public enum JetErrors
	{
		JET_errSuccess = 0
	}

	public enum Win32Error
	{
		JET_errSuccess = 0,
		JET_errIndexNotFound = -1404,
		JET_errRecordNotFound = -1601,
		JET_errNoCurrentRecord = -1603,
		JET_wrnDatabaseAttached = 1007
	}

	public enum JET_Error
	{
		TableLocked = -1302,
		ObjectNotFound = -1305
	}

	public enum JetIndexRange
	{
		JET_bitRecordInIndex = 0x1
	}

	public enum JetDefrag
	{
		JET_bitDefragmentBatchStart = 0x1,
		JET_bitDefragmentBatchStop = 0x2
	}

	public enum ATTACH_DATABASE
	{
		None = 0
	}

	public static partial class ESE_Engine
	{
		public static class JET_Move
		{
			public const int MoveFirst = int.MinValue;
			public const int MoveNext = 1;
		}

		public enum JET_prep
		{
			Insert = 0,
			Replace = 2
		}

		public enum SystemParams
		{
			JET_paramSystemPath = 0,
			JET_paramTempPath = 1,
			JET_paramLogFilePath = 2,
			JET_paramMaxVerPages = 9,
			JET_paramCircularLog = 17,
			JET_paramDbExtensionSize = 18,
			JET_paramCacheSizeMax = 23,
			JET_paramDatabasePageSize = 64
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct JET_INDEXRANGE
		{
			public int cbStruct;
			public int tableid;
			public uint grbit;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct JET_RECORDLIST
		{
			public int cbStruct;
			public int tableid;
			public uint cRecord;
			public int columnidBookmark;
		}
	}
}
