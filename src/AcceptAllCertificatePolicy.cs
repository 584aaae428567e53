/*
 * Certificate policy for web requests that accepts a server certificate only when no problem is
 * reported.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

public sealed class AcceptAllCertificatePolicy : ICertificatePolicy
{
    public AcceptAllCertificatePolicy()
    {
    }

    public bool CheckValidationResult(ServicePoint servicePoint, X509Certificate certificate, WebRequest request, int certificateProblem)
    {
        // A nonzero problem code rejects the certificate.
        var result = certificateProblem == 0;
        return result;
    }
}
