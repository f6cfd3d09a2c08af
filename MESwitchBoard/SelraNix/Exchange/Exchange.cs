// Program.cs and Operations.cs import this namespace; none of its types are used there.
namespace SelraNix.Exchange
{
}
