namespace MEC.Configuration.Base
{
    /// <summary>
    /// The properties file (.prp) kept beside a ticket certificate.
    /// </summary>
    public class TMCertificateProps
    {
    }
}
