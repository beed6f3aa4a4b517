using EnvDTE80;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace VsClaudeMcp.Vsix
{
    /// <summary>What was on top of a profile.</summary>
    internal sealed class ProfileMethod
    {
        public string Module { get; set; }
        public string Method { get; set; }
        public double SelfMs { get; set; }
        public double TotalMs { get; set; }
        public double Fraction { get; set; }

        /// <summary>Runtime and platform frames are the profile's floor, not the
        /// answer to "what should I optimise".</summary>
        public bool IsFramework { get; set; }

        public string Display
        {
            // Method alone when there is no module; otherwise Module!Method.
            get { return string.IsNullOrEmpty(Module) ? Method : Module + "!" + Method; }
        }
    }

    internal sealed class ProfileReading
    {
        public System.Collections.Generic.List<ProfileMethod> Methods { get; set; }
        public double WallMs { get; set; }
        public int EventCount { get; set; }
        public int ThreadCount { get; set; }
        public string Error { get; set; }

        public ProfileMethod TopOwnCode
        {
            get
            {
                // Returns the first non-framework entry, so the order of Methods decides which one
                // is the top; null when every entry is framework code or there are none.
                if (Methods == null) return null;
                foreach (var method in Methods) if (!method.IsFramework) return method;
                return null;
            }
        }
    }
}
