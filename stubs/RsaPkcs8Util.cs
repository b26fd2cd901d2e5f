// Stand-in for the XC.RSAUtil library (RsaPkcs8Util), written from this project's callers
// (ZALRAZO/Common/SignHelper.cs); only the members those callers use. Built on
// System.Security.Cryptography.RSA; keys are PEM or bare base64 (public: X.509
// SubjectPublicKeyInfo, private: PKCS#8).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace XC.RSAUtil
{
    /// <summary>
    /// PKCS#8 私钥 / X.509 公钥的RSA签名与加解密
    /// </summary>
    public class RsaPkcs8Util
    {
        private readonly Encoding _Encoding;
        private readonly RSA _PublicRsa;
        private readonly RSA _PrivateRsa;

        /// <summary>
        /// 导入公钥和私钥; 任一可为空, 但签名/解密需要私钥, 加密需要公钥(缺少时用私钥中的公钥部分)
        /// </summary>
        /// <param name="encoding">明文的编码</param>
        /// <param name="publicKey">X.509 SubjectPublicKeyInfo, PEM或base64</param>
        /// <param name="privateKey">PKCS#8, PEM或base64</param>
        /// <param name="keySize">密钥长度; 实际长度以导入的密钥为准</param>
        public RsaPkcs8Util(Encoding encoding, string publicKey, string privateKey = null, int keySize = 2048)
        {
            _Encoding = encoding ?? Encoding.UTF8;
            if (!string.IsNullOrWhiteSpace(privateKey))
            {
                _PrivateRsa = RSA.Create(keySize);
                ImportKey(_PrivateRsa, privateKey, false);
            }
            if (!string.IsNullOrWhiteSpace(publicKey))
            {
                _PublicRsa = RSA.Create(keySize);
                ImportKey(_PublicRsa, publicKey, true);
            }
            else
            {
                _PublicRsa = _PrivateRsa;
            }
        }

        /// <summary>
        /// 用私钥对按构造时编码转换的内容签名
        /// </summary>
        public byte[] SignDataGetBytes(string data, HashAlgorithmName hashAlgorithmName, RSASignaturePadding padding)
        {
            return RequirePrivate().SignData(_Encoding.GetBytes(data), hashAlgorithmName, padding);
        }

        /// <summary>
        /// 用公钥加密(单块), 返回base64
        /// </summary>
        public string Encrypt(string data, RSAEncryptionPadding padding)
        {
            return Convert.ToBase64String(RequirePublic().Encrypt(_Encoding.GetBytes(data), padding));
        }

        /// <summary>
        /// 用公钥分块加密超过单块长度的内容, 各块密文依次拼接后返回base64
        /// </summary>
        public string EncryptBigData(string data, RSAEncryptionPadding padding)
        {
            var rsa = RequirePublic();
            byte[] cipher = ByBlocks(_Encoding.GetBytes(data), rsa.KeySize / 8 - PaddingOverhead(padding), block => rsa.Encrypt(block, padding));
            return Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// 用私钥解密base64密文(单块), 按构造时编码返回明文
        /// </summary>
        public string Decrypt(string data, RSAEncryptionPadding padding)
        {
            return _Encoding.GetString(RequirePrivate().Decrypt(Convert.FromBase64String(data), padding));
        }

        /// <summary>
        /// 用私钥按 keySize/8 字节分块解密 EncryptBigData 产生的base64密文
        /// </summary>
        public string DecryptBigData(string data, RSAEncryptionPadding padding)
        {
            var rsa = RequirePrivate();
            byte[] plain = ByBlocks(Convert.FromBase64String(data), rsa.KeySize / 8, block => rsa.Decrypt(block, padding));
            return _Encoding.GetString(plain);
        }

        /// <summary>
        /// 将 input 按 blockSize 字节分块, 逐块转换后依次拼接
        /// </summary>
        private static byte[] ByBlocks(byte[] input, int blockSize, Func<byte[], byte[]> transform)
        {
            using (var output = new MemoryStream())
            {
                for (int offset = 0; offset < input.Length; offset += blockSize)
                {
                    byte[] block = new byte[Math.Min(blockSize, input.Length - offset)];
                    Array.Copy(input, offset, block, 0, block.Length);
                    byte[] result = transform(block);
                    output.Write(result, 0, result.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// 带 -----BEGIN 头的按PEM导入, 否则按base64的SubjectPublicKeyInfo / PKCS#8导入
        /// </summary>
        private static void ImportKey(RSA rsa, string key, bool isPublic)
        {
            if (key.Contains("-----BEGIN"))
            {
                rsa.ImportFromPem(key);
                return;
            }
            byte[] der = Convert.FromBase64String(key.Replace("\r", "").Replace("\n", "").Trim());
            if (isPublic)
            {
                rsa.ImportSubjectPublicKeyInfo(der, out _);
            }
            else
            {
                rsa.ImportPkcs8PrivateKey(der, out _);
            }
        }

        /// <summary>
        /// 填充占用的字节数: PKCS#1 v1.5 为11, OAEP 为 2*哈希长度+2
        /// </summary>
        private static int PaddingOverhead(RSAEncryptionPadding padding)
        {
            if (padding.Mode == RSAEncryptionPaddingMode.Pkcs1)
            {
                return 11;
            }
            string hash = padding.OaepHashAlgorithm.Name;
            int hashLength = hash == "SHA512" ? 64 : hash == "SHA384" ? 48 : hash == "SHA256" ? 32 : hash == "MD5" ? 16 : 20;
            return 2 * hashLength + 2;
        }

        private RSA RequirePrivate()
        {
            return _PrivateRsa ?? throw new InvalidOperationException("未提供RSA私钥");
        }

        private RSA RequirePublic()
        {
            return _PublicRsa ?? throw new InvalidOperationException("未提供RSA公钥");
        }
    }
}
