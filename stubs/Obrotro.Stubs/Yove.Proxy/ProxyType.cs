// Stand-in for Yove.Proxy.ProxyType from the Yove.Proxy package, which is not served here.
// DataTransfer only stores and passes the type on, so it has no members yet.
namespace Yove.Proxy
{
	public enum ProxyType
	{
	}
}
