// Stand-in for System.Configuration.Install.Installer, which is not part of .NET 10: the members
// the agent calls, nothing more.
namespace System.Configuration.Install
{
    public class Installer
    {
        public List<Installer> Installers { get; } = new();
    }
}
