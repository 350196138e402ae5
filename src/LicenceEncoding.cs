/*
 * Turns licence data into a hyphen-grouped Base32 key and back, using AES-128 in CBC mode with
 * zero padding. The AES key and IV are derived by PBKDF2 from SHA-1 hashes of a host string and of
 * the CRC32 of the plain licence bytes. That CRC is stored after the ciphertext, so decryption can
 * rebuild the same key and then check its result. Server keys use a fixed host string that works
 * on any machine, local keys use this computer's name, and GetLicenceData tries the fixed string
 * first.
 */
using Mivolix.PrintAdmin.Common.Encrypt;
using Mivolix.PrintAdmin.Common.Logger;
using Mivolix.PrintAdmin.Licence.Model;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Mivolix.PrintAdmin.Licence
{
    /// <summary>
    /// ライセンス情報の暗号化と復号化
    /// </summary>
    public static class LicenceEncoding
    {
        /// <summary>暗号化の情報：ブロックサイズ</summary>
        private const int BlockSize = 128;

        /// <summary>暗号化の情報：鍵サイズ</summary>
        private const int KeySize = 128;

        /// <summary>鍵生成の情報：反復回数</summary>
        private const int IterationCount = 1000;

        /// <summary>ホスト名チェック除外文字列</summary>
        private const string NoCheckHostName = "***";


        /// <summary>
        /// ライセンス情報を復元する
        /// </summary>
        /// <param name="licenceKey">ライセンスキー情報</param>
        /// <returns>ライセンス情報</returns>
        public static LicenceData GetLicenceData(LicenceKey licenceKey)
        {
            DebugLog.Method(licenceKey);

            try
            {
                // With the wrong host string, zero-padded decryption does not throw; the CRC check
                // fails and null comes back, so the second attempt runs.
                LicenceData licence = Decrypt(licenceKey, NoCheckHostName);

                if (licence != null)
                {
                    DebugLog.Return(licence);
                    return licence;
                }

                //ホスト名チェックつきライセンスにおける復号開始
                licence = Decrypt(licenceKey, GetHostName());
                DebugLog.Return(licence);
                return licence;
            }
            catch (Exception)
            {
                DebugLog.Return(null);
                // Any exception in either attempt is reported as null, the same as a key that
                // fails to verify.
                return null;
            }
        }


        /// <summary>
        /// パスワードからキー生成メソッド
        /// </summary>
        /// <param name="password">パスワード</param>
        /// <param name="crc32">crc32</param>
        /// <param name="key">キー</param>
        /// <param name="iv">IV</param>
        public static void GenerateKeyFromString(string password, byte[] crc32, out byte[] key, out byte[] iv)
        {
            DebugLog.Method(crc32);

            byte[] str = System.Text.Encoding.ASCII.GetBytes(password);
            var crypt = new SHA1CryptoServiceProvider();
            byte[] passwordByte = crypt.ComputeHash(str);
            // Hashing the CRC bytes gives the salt, so each distinct licence payload gets its own
            // key and IV even for the same host name.
            byte[] saltByte = crypt.ComputeHash(crc32);

            GenerateKeyFromPassword(passwordByte, saltByte, KeySize, out key, BlockSize, out iv);

            DebugLog.Return();
        }

        /// <summary>
        /// ライセンス情報からライセンスキーを生成するメソッド
        /// </summary>
        /// <param name="licence">ライセンス情報</param>
        /// <param name="host">接続拠点</param>
        /// <returns>ライセンスキー</returns>
        public static LicenceKey CreateLicenceKey(LicenceData licence, int host)
        {
            DebugLog.Method(licence, host);

            string hostName = string.Empty;

            // The host code picks the string mixed into the key: Local binds the key to this
            // computer's name, and Server uses the fixed string that GetLicenceData accepts on any
            // machine.
            if (host == (int)LicenceData.Host.Local)
            {
                hostName = GetHostName();
            }
            else if (host == (int)LicenceData.Host.Server)
            {
                hostName = NoCheckHostName;
            }
            else
            {
                hostName = "test";
            }

            //ライセンス情報の暗号化
            string encryptedValue = Encrypt(licence, hostName);

            //Licenseクラスに変換
            var license = new LicenceKey { SerialNumber = licence.SerialNumber, Key = encryptedValue };
            DebugLog.Return(license);

            return license;
        }


        /// <summary>
        /// ライセンスキーからハイフンを除去する
        /// </summary>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>ハイフンを除去したライセンスキー</returns>
        private static string TrimLicenceKey(string licenceKey)
        {
            return licenceKey.Replace("-", string.Empty);
        }


        /// <summary>
        /// ライセンス情報を暗号化する
        /// </summary>
        /// <param name="licence">ライセンス情報</param>
        /// <param name="hostName">ホスト名</param>
        /// <returns>暗号化文字列</returns>
        private static string Encrypt(LicenceData licence, string hostName)
        {
            //暗号解読用パスワード生成パラメータ生成
            byte[] IV = new byte[BlockSize / 8];
            byte[] Key = new byte[KeySize / 8];

            //CRC生成
            byte[] licenceByte = licence.ToBytes();
            // BitConverter gives 4 bytes in machine byte order; Decrypt reads them back with
            // ToUInt32 in the same way.
            byte[] crcByte = System.BitConverter.GetBytes(CRC32.Calc(licenceByte));

            //暗号化ソースを再作成
            GenerateKeyFromString(hostName, crcByte, out Key, out IV);

            //暗号化を実行
            var sa = new AesCryptoServiceProvider
            {
                BlockSize = BlockSize,
                KeySize = KeySize,
                IV = IV,
                Key = Key,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };
            //実行
            using (var encryptor = sa.CreateEncryptor())
            {
                // Zero padding rounds the ciphertext up to a multiple of 16 bytes; the 4 CRC bytes
                // are appended after it unencrypted.
                byte[] enc = encryptor.TransformFinalBlock(licenceByte, 0, licenceByte.Length);
                byte[] license = new byte[enc.Length + crcByte.Length];
                enc.CopyTo(license, 0);
                crcByte.CopyTo(license, enc.Length);
                //Base32で暗号文をエンコード
                return Regex.Replace(Base32Encoding.ToString(license), @"(\w{4})(?!$)", "$1-");
            }
        }


        /// <summary>
        /// ライセンス情報を復号する
        /// </summary>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <param name="hostName">ホスト名</param>
        /// <returns>ライセンス情報</returns>
        private static LicenceData Decrypt(LicenceKey licenceKey, string hostName)
        {
            byte[] IV = new byte[16];
            byte[] Key = new byte[16];

            //暗号解読用データを取得
            var licenseKeyString = TrimLicenceKey(licenceKey.Key);
            // Once the hyphens are removed, the decoded bytes follow the layout Encrypt writes:
            // the cipher block first, then the CRC.
            byte[] licenceValueFirst = Base32Encoding.ToBytes(licenseKeyString);

            //暗号の比較用CRCコードを取得
            byte[] targetCrcCode = licenceValueFirst.Skip(16).ToArray();

            //暗号解読用データを取得
            GenerateKeyFromString(hostName, targetCrcCode, out Key, out IV);

            //暗号解読クラス定義
            var sa = new AesCryptoServiceProvider
            {
                BlockSize = BlockSize,
                KeySize = KeySize,
                IV = IV,
                Key = Key,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };

            //復号化
            using (var decryptor = sa.CreateDecryptor())
            {
                //入力データを取得
                var licenceValue = Base32Encoding.ToBytes(licenseKeyString);
                // Only the first 16-byte block is decrypted, and the zero padding is not stripped,
                // so the bytes passed to CRC32 and Create are always 16 long.
                byte[] licence = decryptor.TransformFinalBlock(licenceValue, 0, 16);

                //Crcによるエラーチェック
                uint loadCRC32 = CRC32.Calc(licence);

                //Licenseクラスに変換
                var license = LicenceData.Create(licence);

                // A wrong host name or an altered key gives a different key and IV, so the CRC of
                // the decrypted bytes does not match and null is returned.
                if ((System.BitConverter.ToUInt32(targetCrcCode, 0) == loadCRC32))
                {
                    return license;
                }
            }
            return null;
        }

        /// <summary>
        /// パスから認証キーを作成する
        /// </summary>
        /// <param name="password">パスワード文字列</param>
        /// <param name="salt">Salt文字列</param>
        /// <param name="keySize">認証キー長</param>
        /// <param name="key">認証キー</param>
        /// <param name="blockSize">認証ブロック長</param>
        /// <param name="iv">認証ブロック</param>
        private static void GenerateKeyFromPassword(byte[] password, byte[] salt, int keySize, out byte[] key, int blockSize, out byte[] iv)
        {
            var rfc = new Rfc2898DeriveBytes(password, salt, IterationCount);
            // Key and IV come from one PBKDF2 stream: the first 16 bytes form the key and the next
            // 16 form the IV.
            key = rfc.GetBytes(keySize / 8);
            iv = rfc.GetBytes(blockSize / 8);
        }


        /// <summary>
        /// コンピュータ名を取得する
        /// </summary>
        /// <returns>コンピュータ名</returns>
        private static string GetHostName()
        {
            string dnsName = Environment.MachineName;

            if (dnsName.IndexOf('.') != -1)
            {
                // Keeps only the part before the first dot and uppercases it, e.g. "pc01.example"
                // becomes "PC01", so the key matches whatever the case of the machine name.
                return dnsName.Substring(0, dnsName.IndexOf('.')).ToUpper();
            }

            return dnsName.ToUpper();
        }
    }
}
