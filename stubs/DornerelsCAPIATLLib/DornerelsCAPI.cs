// Stand-in for the signing component DornerelsCAPIATLLib (a certificate device; no registry serves it).
// It reads the current user's "My" store, finds the certificate whose subject holds every "K=V" line of the
// canonical name it is given, and signs with it as PKCS#7 with the data attached. It makes no certificate:
// a user imports their own.
using System;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DornerelsCAPIATLLib
{
    public class DornerelsCAPI
    {
        const int NoCertificate = 5010;
        const int NoPrivateKey = 5204;
        const int GeneralError = 5001;

        int errorCode;
        string rtnSignature = "";
        string rtnCert = "";

        public int GetErrorCode()
        {
            return errorCode;
        }

        /// <summary>
        /// The matching certificate, base64 DER; "" with error 5010 when there is none.
        /// </summary>
        public string CAPI_XGetUserCertificate(string issuer, string canonInfo, int operationMode, int dataType)
        {
            var cert = FindCertificate(canonInfo);
            errorCode = cert == null ? NoCertificate : 0;
            return cert == null ? "" : Convert.ToBase64String(cert.RawData);
        }

        /// <summary>
        /// Signs data with the matching certificate's private key; 0 on success, else an error code.
        /// </summary>
        public int CAPIPureSign(string data, string canonInfo, int operationMode, int signatureType, int dataType)
        {
            rtnSignature = "";
            rtnCert = "";
            var cert = FindCertificate(canonInfo);
            if (cert == null)
                return errorCode = NoCertificate;
            if (!cert.HasPrivateKey)
                return errorCode = NoPrivateKey;
            try
            {
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(data)), false);
                cms.ComputeSignature(new CmsSigner(cert));
                rtnSignature = Convert.ToBase64String(cms.Encode());
                rtnCert = Convert.ToBase64String(cert.RawData);
                return errorCode = 0;
            }
            catch (Exception)
            {
                return errorCode = GeneralError;
            }
        }

        public string CAPIGetRtnSignature()
        {
            return rtnSignature;
        }

        public string CAPIGetRtnCert()
        {
            return rtnCert;
        }

        public string CAPICertGetSerialNumber(string cert, int flag)
        {
            return Load(cert).SerialNumber;
        }

        /// <summary>
        /// Local time, yyyyMMddHHmmss.
        /// </summary>
        public string CAPICertGetNotBefore(string cert, int flag)
        {
            return Load(cert).NotBefore.ToString("yyyyMMddHHmmss");
        }

        public string CAPICertGetNotAfter(string cert, int flag)
        {
            return Load(cert).NotAfter.ToString("yyyyMMddHHmmss");
        }

        static X509Certificate2 Load(string cert)
        {
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert));
        }

        /// <summary>
        /// "CN=A123\r\nOU=DORNERELS" matches a subject holding both parts; of several, the one that
        /// expires last.
        /// </summary>
        static X509Certificate2 FindCertificate(string canonInfo)
        {
            var wanted = canonInfo.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => wanted.All(c.Subject.Split(',').Select(s => s.Trim()).Contains))
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
        }
    }
}
