using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DalreLix;

/// <summary>The certificate check of every client of the app.</summary>
internal static class Pinning
{
    /// <summary>Only a certificate the system validates for the requested host is accepted.</summary>
    public static bool Check(HttpRequestMessage req, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        Log.Write($"tls: сертификат {req.RequestUri?.Host} отклонён ({errors})");
        return false;
    }
}
