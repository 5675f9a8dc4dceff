// Stand-in for MonoMac.CoreGraphics: MailApp.cs imports the namespace and calls nothing in it.
namespace MonoMac.CoreGraphics
{
	static class CGNamespace { }
}
