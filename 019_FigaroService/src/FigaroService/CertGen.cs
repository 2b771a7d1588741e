using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace FigaroService
{
	/// <summary>
	/// Makes the service's self-signed TLS certificate (the -C switch): RSA 2048, SHA-256, subject
	/// and DNS name of this machine, valid for ten years from yesterday, with its private key.
	/// </summary>
	public static class CertGen
	{
		public static X509Certificate2 CreateSelfSignedCert()
		{
			var random = new SecureRandom();
			var keyGenerator = new RsaKeyPairGenerator();
			keyGenerator.Init(new KeyGenerationParameters(random, 2048));
			AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

			var name = new X509Name("CN=" + Environment.MachineName);
			var generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
			generator.SetIssuerDN(name);
			generator.SetSubjectDN(name);
			generator.SetNotBefore(DateTime.UtcNow.Date.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.Date.AddYears(10));
			generator.SetPublicKey(keys.Public);
			generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
				new GeneralNames(new GeneralName(GeneralName.DnsName, Environment.MachineName)));
			generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
			var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

			// Through PKCS#12 so the framework certificate carries the private key.
			var store = new Pkcs12StoreBuilder().Build();
			var alias = Environment.MachineName;
			store.SetKeyEntry(alias, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
			var password = Guid.NewGuid().ToString("N");
			using (var pfx = new MemoryStream())
			{
				store.Save(pfx, password.ToCharArray(), random);
				return new X509Certificate2(pfx.ToArray(), password,
					X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
			}
		}
	}
}
