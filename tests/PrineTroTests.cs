/*
 * Tests the PrineTro console program: Main runs with redirected console streams and its printed
 * order line is parsed, and EncryptPayments is checked by decrypting its output with a freshly
 * made RSA key.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PrineTro;
using Xunit;

namespace Tests
{
    public class PrineTroTests
    {
        /// <summary>
        /// Calls the non-public static Main with no arguments, feeding one newline as input and
        /// capturing its output; the finally block restores the console streams even if Main
        /// throws.
        /// </summary>
        private static string RunMain()
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(Environment.NewLine));
                Console.SetOut(output);
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        [Fact]
        public void MainPrintsANewOrderAndItsEncryptedString()
        {
            // Group 1 takes a 36-character order number of hex digits and hyphens, and group 2
            // takes the ciphertext.
            Regex printed = new Regex(@"^Your encrypted string for the order number: ([0-9a-f-]{36}) & amount: 100\r?\n\r?\n(\S+)\r?\n$");
            Match first = printed.Match(RunMain());
            Match second = printed.Match(RunMain());

            Assert.True(first.Success && second.Success);
            // 128 decoded bytes is the size of a 1024-bit RSA modulus.
            Assert.Equal(128, Convert.FromBase64String(first.Groups[2].Value).Length);
            // Each run creates a new order, so neither the order number nor the ciphertext may
            // repeat.
            Assert.NotEqual(first.Groups[1].Value, second.Groups[1].Value);
            Assert.NotEqual(first.Groups[2].Value, second.Groups[2].Value);
        }

        [Fact]
        public void EncryptPaymentsEncryptsOrderAndAmountUnderTheGivenKey()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                // Exports the public half as DER SubjectPublicKeyInfo and wraps it in PEM lines,
                // the form EncryptPayments takes.
                byte[] publicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
                    DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false))).GetDerEncoded();
                string pem = "-----BEGIN PUBLIC KEY-----\r\n" + Convert.ToBase64String(publicKey) + "\r\n-----END PUBLIC KEY-----";

                string encrypted = Program.EncryptPayments(pem, "order-1", 100);

                // Decrypting with OAEP (true) shows that the plaintext is the order and the amount
                // joined by a pipe.
                Assert.Equal("order-1|100", Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encrypted), true)));
            }
            // For this key body, EncryptPayments must return null rather than throw.
            Assert.Null(Program.EncryptPayments("-----BEGIN PUBLIC KEY-----\r\nbm90IGEga2V5\r\n-----END PUBLIC KEY-----", "order-1", 100));
        }
    }
}
