// Stand-in for the host's plug-in API: the user logged in at the terminal.
namespace Resto.Front.Api.Data.Security
{
    public sealed class User
    {
        public string Name { get; set; }
    }
}
