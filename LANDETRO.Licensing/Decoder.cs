/*
 * Wraps native product, decoder and key pointers and reports a stored validity flag through
 * IsValid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Permissions;

namespace LANDETRO.Licensing
{
  public partial class Decoder
  {
    private unsafe gfikey_product_c* fmkproduct;
    private unsafe gfikey_decoder_ex_c* fmkdecoder;
    private IntPtr aString;
    private unsafe ushort* lpszkey;
    private bool bValid;

    public bool IsValid
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return bValid;
      }
    }

    public void __dtor()
    {
      // Suppressing first stops the runtime from running Finalize again after this explicit call.
      GC.SuppressFinalize(this);
      Finalize();
    }
  }
}
