/// <summary>
/// The native decoder's objects, which managed code only holds pointers to.
/// </summary>
internal struct gfikey_decoder_c
{
}

internal struct gfikey_decoder_ex_c
{
}

internal struct gfikey_product_c
{
}
