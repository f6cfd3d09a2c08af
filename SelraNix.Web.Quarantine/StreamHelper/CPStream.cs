using System;
using System.IO;
using System.Text;

namespace StreamHelper
{
	/// <summary>
	/// A write-only stream that passes what is written to it on to its target, converted from
	/// one code page to another.
	/// </summary>
	public class CPStream : Stream
	{
		private readonly Stream m_target;
		private readonly Decoder m_decoder;
		private readonly Encoder m_encoder;
		private readonly bool m_same;

		public CPStream(Stream target, string sourceCodePage, string destCodePage)
		{
			m_target = target;
			Encoding source = Encoding.GetEncoding(sourceCodePage);
			Encoding dest = Encoding.GetEncoding(destCodePage);
			m_same = source.CodePage == dest.CodePage;
			m_decoder = source.GetDecoder();
			m_encoder = dest.GetEncoder();
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (m_same)
			{
				m_target.Write(buffer, offset, count);
				return;
			}
			char[] chars = new char[m_decoder.GetCharCount(buffer, offset, count)];
			m_decoder.GetChars(buffer, offset, count, chars, 0);
			byte[] bytes = new byte[m_encoder.GetByteCount(chars, 0, chars.Length, false)];
			m_encoder.GetBytes(chars, 0, chars.Length, bytes, 0, false);
			m_target.Write(bytes, 0, bytes.Length);
		}

		public override void Flush()
		{
			m_target.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
