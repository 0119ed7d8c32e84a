namespace GalteTix.Models
{
    /// <summary>
    /// What a client needs to reach a platform and to sign in to it.
    /// </summary>
    public class PlatformConnectionInfo
    {
        /// <summary>
        /// Create empty connection information.
        /// </summary>
        public PlatformConnectionInfo()
        {
        }

        /// <summary>
        /// Create a copy of the given connection information.
        /// </summary>
        public PlatformConnectionInfo(PlatformConnectionInfo other)
        {
            PlatformTenant = other.PlatformTenant;
            CompassServiceUrl = other.CompassServiceUrl;
            Username = other.Username;
            Password = other.Password;
            CasTGT = other.CasTGT;
            CasTgcCookie = other.CasTgcCookie;
            RememberMe = other.RememberMe;
        }

        /// <summary>
        /// Platform tenant, eg. R1132100000001
        /// </summary>
        public string PlatformTenant { get; set; }

        /// <summary>
        /// URL of the 3DCompass service
        /// </summary>
        public string CompassServiceUrl { get; set; }

        /// <summary>
        /// Login of the user
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password of the user
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Transient token used to sign in
        /// </summary>
        public string CasTGT { get; set; }

        /// <summary>
        /// CASTGC cookie value of an external login
        /// </summary>
        public string CasTgcCookie { get; set; }

        /// <summary>
        /// Keep the session for several days
        /// </summary>
        public bool RememberMe { get; set; }
    }
}
