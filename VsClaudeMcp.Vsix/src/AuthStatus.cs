#nullable enable
namespace VsClaudeMcp.Vsix
{
    // `claude auth status` - who is signed in, by what method, on what plan.
    internal sealed class AuthStatus
    {
        /// <summary>
        /// Holds what the shown status reports; each string stays null when the status does not
        /// give it.
        /// </summary>
        public bool LoggedIn { get; set; }
        public string? Method { get; set; }
        public string? Email { get; set; }
        public string? Plan { get; set; }
    }
}
