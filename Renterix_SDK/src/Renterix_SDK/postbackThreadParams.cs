/*
 * Bundles a timeout, a callback object and a FingerImage so they can be passed together.
 */
using System.Security.Permissions;
using System.Security;
using System.Runtime.ConstrainedExecution;

namespace Renterix_SDK
{
    internal class postbackThreadParams
    {
        public int timeout;
        public object callBack;
        public FingerImage Image;
    }

}
