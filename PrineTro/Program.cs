using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Digests;

namespace PrineTro
{
    class Program
    {
        static void Main(string[] args)
        {
            //This should be provided by FendaNex Integration email
            string pubKey = "-----BEGIN PUBLIC KEY-----\r\nMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC9l2HykxDIDVZeyDPJU4pA0imf\r\n3nWsvyJgb3zTsnN8B0mFX6u5squ5NQcnQ03L8uQ56b4/isHBgiyKwfMr4cpEpCTY\r\n/t1WSdJ5EokCI/F7hCM7aSSSY85S7IYOiC6pKR4WbaOYMvAMKn5gCobEPtosmPLz\r\ngh8Lo3b8UsjPq2W26QIDAQAB\r\n-----END PUBLIC KEY-----";
            string orderNo = Guid.NewGuid().ToString();
            int amount = 100;            

            //Encrypted payload string
            string encryptedString = EncryptPayments(pubKey, orderNo, amount);

            Console.WriteLine(String.Format("Your encrypted string for the order number: {0} & amount: {1}", orderNo, amount));
            Console.WriteLine("");
            Console.WriteLine(encryptedString ?? "");
            Console.ReadLine();
        }

        public static string EncryptPayments(string merchantPublicKey, string orderNumber, double amount)
        {
            try
            {
                //Retrieve the public key from PEM format string              
                DerSequence pubKeyObj = (DerSequence)Asn1Object.FromByteArray(Convert.FromBase64String(merchantPublicKey.Replace(@"-----BEGIN PUBLIC KEY-----", "").Replace(@"-----END PUBLIC KEY-----", "")));
                
                //Get the inner ASN.1 container containing the Modulus and Exponent sequences                
                // A SubjectPublicKeyInfo is a sequence of algorithm identifier then a bit string;
                // index 1 holds the RSAPublicKey DER, which is parsed again below.
                DerBitString pubKeyString = (DerBitString)pubKeyObj[1];

                //Get the Modulus and Exponent                   
                var pubKeyStruct = (DerSequence)Asn1Object.FromByteArray(pubKeyString.GetBytes());
                var mod = (DerInteger)pubKeyStruct[0];
                var exp = (DerInteger)pubKeyStruct[1];

                // PositiveValue reads the integers as unsigned, so a leading zero byte on the
                // modulus does not make it negative.
                var keyparams = new RsaKeyParameters(false, mod.PositiveValue, exp.PositiveValue);

                var rsaParameters = DotNetUtilities.ToRSAParameters(keyparams);

                using var rsaServiceProvider = new RSACryptoServiceProvider();
                rsaServiceProvider.ImportParameters(rsaParameters);

                //Do not change this format
                string data = orderNumber + "|" + amount.ToString();
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                
                // The second argument true selects OAEP padding (SHA-1). With a 1024-bit key that
                // caps plaintext at 128 - 42 = 86 bytes; a GUID (36 chars) plus "|" plus the
                // amount fits.
                byte[] encryptedDataBytes = rsaServiceProvider.Encrypt(dataBytes, true);
                var encryptedString = Convert.ToBase64String(encryptedDataBytes);
                return encryptedString;
            }
            catch (Exception)
            {
                // Any failure, including a malformed key, yields null; Main prints an empty line
                // in that case.
                return null;
            }
        }

        //This use for verification of response - not needed to show in the sample code
        private static bool Verify(string payment, string signature, string publicKey)
        {
            //publickey are in PEM format            
            var publicKeyValue = publicKey.Replace(@"-----BEGIN PUBLIC KEY-----", "").Replace(@"-----END PUBLIC KEY-----", "");

            //convert to bytes to work with key
            byte[] pResp = Convert.FromBase64String(payment);
            byte[] pRespSig = Convert.FromBase64String(signature);
            byte[] publicKeyPEM = Convert.FromBase64String(publicKeyValue);

            // PublicKeyFactory parses the full SubjectPublicKeyInfo, so no manual ASN.1 walk is
            // needed here.
            AsymmetricKeyParameter asymmetricKeyParameter = PublicKeyFactory.CreateKey(publicKeyPEM);
            RsaKeyParameters rsaKeyParameters = (RsaKeyParameters)asymmetricKeyParameter;

            // PSS with SHA-1 and a 20-byte salt, matching the SHA-1 digest length; these must
            // match the gateway's signing settings or every signature fails.
            PssSigner pssSigner = new PssSigner(new RsaEngine(), new Sha1Digest(), 20);
            pssSigner.Init(false, rsaKeyParameters);

            pssSigner.BlockUpdate(pResp, 0, pResp.Length);

            return pssSigner.VerifySignature(pRespSig);
        }
    }
}
