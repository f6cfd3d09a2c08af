using System;
using System.Runtime.InteropServices;

namespace LANDETRO.Licensing
{
  /// <summary>
  /// The part of the licence-key decoder that reads a key: the native decoder and product objects
  /// are made in native memory, the key is handed over as UTF-16, and the decoder says whether it
  /// is valid. Finalize frees what the constructor made.
  /// </summary>
  public partial class Decoder
  {
    /// <summary>The native key decoder the Module functions live in.</summary>
    internal const string NATIVE_DECODER = "keydecoder.dll";

    /// <summary>Sizes of the native decoder and product objects.</summary>
    private const uint DECODER_SIZE = 64;
    private const uint PRODUCT_SIZE = 16;

    public unsafe Decoder(string key)
    {
      fmkdecoder = Module.DecoderExConstruct((gfikey_decoder_ex_c*)Module.@new(DECODER_SIZE));
      fmkproduct = Module.ProductConstruct((gfikey_product_c*)Module.@new(PRODUCT_SIZE));
      aString = Marshal.StringToHGlobalUni(key ?? "");
      lpszkey = (ushort*)aString;
      int result = 0;
      int valid = 0;
      if (Module.DecoderSetKey((gfikey_decoder_c*)fmkdecoder, &result, lpszkey) == 0
        && Module.DecoderIsValid((gfikey_decoder_c*)fmkdecoder, &valid) == 0)
      {
        bValid = valid != 0;
      }
    }

    protected unsafe void Finalize()
    {
      if (aString != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(aString);
        aString = IntPtr.Zero;
        lpszkey = null;
      }
      if (fmkdecoder != null)
      {
        Module.delete(fmkdecoder);
        fmkdecoder = null;
      }
      if (fmkproduct != null)
      {
        Module.delete(fmkproduct);
        fmkproduct = null;
      }
    }
  }
}
