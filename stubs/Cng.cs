// Stand-in for the Windows CNG key store (CngKey, RSACng), which Mono does not implement.
// Built only off Windows. A named key is kept as RSA XML under the user's local application
// data, so every run reopens the same key; the RSA work is done by the framework's own RSA.
using System.Collections.Generic;
using System.IO;

namespace System.Security.Cryptography
{
    enum CngKeyUsages { Signing }
    enum CngExportPolicies { None }
    enum CngPropertyOptions { None }

    sealed class CngProvider { public static readonly CngProvider MicrosoftSoftwareKeyStorageProvider = new CngProvider(); }

    sealed class CngAlgorithm { public static readonly CngAlgorithm Rsa = new CngAlgorithm(); }

    sealed class CngProperty
    {
        public readonly string Name;
        public readonly byte[] Value;
        public CngProperty(string name, byte[] value, CngPropertyOptions options) { Name = name; Value = value; }
    }

    sealed class CngKeyCreationParameters
    {
        public CngKeyUsages KeyUsage { get; set; }
        public CngExportPolicies ExportPolicy { get; set; }
        public CngProvider Provider { get; set; }
        public List<CngProperty> Parameters { get; } = new List<CngProperty>();
    }

    sealed class CngKey : IDisposable
    {
        internal readonly RSA Key;
        CngKey(RSA key) { Key = key; }

        static string Store(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CngKeys", name + ".xml");
        }

        /// <summary>
        /// The provider is ignored: the key is looked up only by file name, unlike Windows, which
        /// checks the given key store.
        /// </summary>
        public static bool Exists(string name, CngProvider provider) { return File.Exists(Store(name)); }

        public static CngKey Open(string name, CngProvider provider)
        {
            RSA key = RSA.Create();
            // A missing key throws FileNotFoundException here, where Windows throws
            // CryptographicException.
            key.FromXmlString(File.ReadAllText(Store(name)));
            return new CngKey(key);
        }

        public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters)
        {
            CngProperty length = parameters.Parameters.Find(p => p.Name == "Length");
            RSA key = new RSACryptoServiceProvider(length == null ? 2048 : BitConverter.ToInt32(length.Value, 0));
            Directory.CreateDirectory(Path.GetDirectoryName(Store(name)));
            // An existing key of the same name is overwritten, where Windows refuses to create it.
            File.WriteAllText(Store(name), key.ToXmlString(true));
            return new CngKey(key);
        }

        public void Dispose() { Key.Dispose(); }
    }

    sealed class RSACng : RSA
    {
        readonly RSA key;
        public RSACng() { key = RSA.Create(); }
        /// <summary>
        /// The RSA object is shared with the CngKey, so disposing the key disposes this one too. On
        /// Windows RSACng gets its own copy of the key handle.
        /// </summary>
        public RSACng(CngKey key) { this.key = key.Key; }

        public override RSAParameters ExportParameters(bool includePrivateParameters) { return key.ExportParameters(includePrivateParameters); }
        public override void ImportParameters(RSAParameters parameters) { key.ImportParameters(parameters); }
        public override byte[] SignHash(byte[] hash, HashAlgorithmName name, RSASignaturePadding padding) { return key.SignHash(hash, name, padding); }
        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName name, RSASignaturePadding padding) { return key.VerifyHash(hash, signature, name, padding); }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName name)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(name.Name)) return hash.ComputeHash(data, offset, count);
        }

        protected override byte[] HashData(Stream data, HashAlgorithmName name)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(name.Name)) return hash.ComputeHash(data);
        }
    }
}
