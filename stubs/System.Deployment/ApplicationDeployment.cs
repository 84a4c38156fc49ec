// Stand-in for System.Deployment's ApplicationDeployment: Mono's System.Deployment.dll is empty,
// so the first call would throw TypeLoadException. It describes a plain installation that is
// not network-deployed.

namespace System.Deployment.Application
{
    /// <summary>The ClickOnce deployment of the running application; there is none here.</summary>
    public class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        /// <summary>Always false: the application is not network deployed.</summary>
        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        /// <summary>Throws InvalidOperationException, as the application is not network deployed.</summary>
        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidOperationException("Application identity is not set."); }
        }

        public Version CurrentVersion
        {
            get { return null; }
        }

        public string DataDirectory
        {
            get { return null; }
        }
    }
}
