/*
 * Builds an RSA-encrypted payment string for the page and checks RSA-PSS signatures on payment
 * data posted back, both using one embedded PEM public key. Index passes a new order id and amount
 * through EncryptPayments and puts the base64 result in ViewBag. DecryptReturnedPaymentInfor hands
 * the bound fields to Verify, which decides between the view and a 400 response.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Net;
using System.Text;
using System.Web.Mvc;
using System.Web.UI;
using System.Security.Cryptography;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.IO.Pem;

namespace EldaFen.NET_Framework.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// The key is a SubjectPublicKeyInfo in PEM form. Both helpers strip the header and footer
        /// and rely on base64 decoding to skip the line breaks.
        /// </summary>
        private string publicKey = @"-----BEGIN PUBLIC KEY-----
MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDEfR0daQF6cK2RuO/f+/3ENvdQ
gi/bw8ICgCJVt3O0IR5hiYpx0zYAX8IGTj5w5+OTpy/L4dC6vfG7YaguLfJwZRJ3
lDPHrG4pbu+ztKZSm0czP+X1U9MznhH8s+yphjtN2F/aQKu5fuLoJauYW66z0xmj
vCEBVlFRfecQuQ49uwIDAQAB
-----END PUBLIC KEY-----";

        [HttpGet]
        public ActionResult Index()
        {
            string SecretKey = "YOUR_SECRET_KEY"; //provide your secret key
            string orderId = Guid.NewGuid().ToString();
            int amount = 100;
            // The int amount widens to double, and 100 formats as "100", so the plaintext is the
            // GUID, a pipe, then 100. A null result means key parsing or encryption failed.
            string paymentInfo = EncryptPayments(publicKey, orderId, amount);
            this.ViewBag.PaymentInfo = paymentInfo;
            this.ViewBag.SecretKey = SecretKey;
            return View();
        }

        [HttpPost]
        public ActionResult DecryptReturnedPaymentInfor(FendanexResponse response)
        {

            // This checks only the signature over the decoded payment bytes and does not decrypt
            // the payment. Malformed base64 throws instead of returning false.
            bool verificationResult = Verify(response.Payment, response.Signature, publicKey);

            if (!verificationResult)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            return View();
        }

        private static bool Verify(string payment, string signature, string publicKey)
        {

            string removedHeaders = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");

            byte[] messageBytes = Convert.FromBase64String(payment);
            byte[] signatureBytes = Convert.FromBase64String(signature);
            byte[] keyBytes = Convert.FromBase64String(removedHeaders);

            AsymmetricKeyParameter publicKeyParam = PublicKeyFactory.CreateKey(keyBytes);
            // Throws InvalidCastException if the key is not RSA.
            RsaKeyParameters rsaKey = (RsaKeyParameters)publicKeyParam;

            // The salt length of 20 equals the SHA-1 digest size. Signatures made with other PSS
            // settings fail.
            PssSigner signer = new PssSigner(new RsaEngine(), new Sha1Digest(), 20);
            signer.Init(false, (ICipherParameters)rsaKey);
            signer.BlockUpdate(messageBytes, 0, messageBytes.Length);

            bool isValid = signer.VerifySignature(signatureBytes);
            return isValid;
        }

        private static string EncryptPayments(string merchantPublicKey, string orderNumber, double amount)
        {
            try
            {
                DerSequence mainSequence = (DerSequence)Asn1Object.FromByteArray(Convert.FromBase64String(merchantPublicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "")));

                // Element 1 of SubjectPublicKeyInfo is the BIT STRING that wraps the RSAPublicKey
                // sequence, which holds the modulus and then the exponent.
                DerBitString bitString = (DerBitString)mainSequence[1];
                DerSequence innerSequence = (DerSequence)Asn1Object.FromByteArray(bitString.GetBytes());

                DerInteger modulus = (DerInteger)innerSequence[0];
                DerInteger exponent = (DerInteger)innerSequence[1];

                RsaKeyParameters rsaParam = new RsaKeyParameters(false, modulus.PositiveValue, exponent.PositiveValue);
                RSAParameters rsaParameters = DotNetUtilities.ToRSAParameters(rsaParam);

                using RSACryptoServiceProvider rsaServiceProvider = new RSACryptoServiceProvider();
                rsaServiceProvider.ImportParameters(rsaParameters);

                string data = orderNumber + "|" + amount.ToString();

                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                // Passing true selects OAEP with SHA-1, which limits the plaintext to the key size
                // minus 42 bytes.
                byte[] encryptedByte = rsaServiceProvider.Encrypt(dataBytes, true);
                string base64 = Convert.ToBase64String(encryptedByte);

                return base64;
            }
            catch (Exception)
            {
                // Any parse or crypto error yields null rather than an exception.
                return null;
            }
        }
    }

}
