// Digest.cs imports this namespace; none of its types are used there.
namespace SelraNix.Range
{
}
