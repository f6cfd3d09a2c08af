/*
 * Declares the entry points of the native library named by Decoder.NATIVE_DECODER, covering
 * construction, allocation, key input, product queries and feature or value checks. PreserveSig
 * keeps each raw int or pointer result, so failures arrive as return values rather than
 * exceptions, and callers must check them. Every pointer argument must refer to unmanaged or
 * pinned memory that stays fixed for the whole call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

internal class Module
{
  /// <summary>
  /// The key arrives as 16-bit units, the width of a .NET char, which matches Decoder's ushort* key
  /// field.
  /// </summary>
  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderSetKey(gfikey_decoder_c* p0, int* p1, ushort* p2);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderGetProduct(gfikey_decoder_c* p0, gfikey_product_c* p1);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int ProductSetCode(gfikey_product_c* p0, uint p1);

  /// <summary>
  /// Both Construct functions take a pointer to memory and hand back a typed pointer, so they
  /// initialise storage rather than allocate it.
  /// </summary>
  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  [SpecialName]
  public static extern unsafe gfikey_decoder_ex_c* DecoderExConstruct(gfikey_decoder_ex_c* p0);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  [SpecialName]
  public static extern unsafe gfikey_product_c* ProductConstruct(gfikey_product_c* p0);

  /// <summary>
  /// The @ prefix lets the C# keyword new serve as the method name, and DllImport binds to the
  /// export with that name.
  /// </summary>
  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* @new(uint p0);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void delete(void* p0);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderExGetValue(gfikey_decoder_ex_c* p0, uint p1, uint* p2);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderCheckFeature(gfikey_decoder_c* p0, int* p1, uint p2);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderGetCount(gfikey_decoder_c* p0, int* p1, uint* p2);

  /// <summary>
  /// These functions take gfikey_decoder_c pointers, a different type from the gfikey_decoder_ex_c
  /// field Decoder keeps, so callers must supply a pointer of the matching type.
  /// </summary>
  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderIsValid(gfikey_decoder_c* p0, int* p1);

  [DllImport(LANDETRO.Licensing.Decoder.NATIVE_DECODER)]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int DecoderExCheckValue(gfikey_decoder_ex_c* p0, uint p1, int* p2, uint p3);
}
