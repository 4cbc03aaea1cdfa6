/*
 * Turns PEM public-key text into an RSACryptoServiceProvider. GetX590PublicKey reads the text from
 * a file, and GetRsaPublicKey takes it directly. Both extract the base64 body between the PUBLIC
 * KEY markers with GetBytesFromPEM. The bytes then go to DecodeX509PublicKey, which walks the DER
 * structure by hand and imports the modulus and exponent. Missing markers or an unexpected
 * structure yield null, while file-read and base64 errors propagate to the caller.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace AgentModel.Util
{
    public class RSAUtil
    {
        public static RSACryptoServiceProvider GetX590PublicKey(string publickeyPath)
        {
            string keyText = File.ReadAllText(publickeyPath);
            byte[] bPublicKey = GetBytesFromPEM(keyText, "PUBLIC KEY");
            return DecodeX509PublicKey(bPublicKey);
        }

        public static RSACryptoServiceProvider GetRsaPublicKey(string pemKey)
        {
            byte[] bPublicKey = GetBytesFromPEM(pemKey, "PUBLIC KEY");
            return DecodeX509PublicKey(bPublicKey);
        }

        /// <summary>
        /// Compares byte by byte; arrays of different lengths, such as a short read, are unequal.
        /// </summary>
        static bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// Returns the decoded bytes between the BEGIN and END markers, or null if either marker is
        /// missing. Convert.FromBase64String skips the line breaks inside the body.
        /// </summary>
        static byte[] GetBytesFromPEM(string pemString, string section)
        {
            var header = String.Format("-----BEGIN {0}-----", section);
            var footer = String.Format("-----END {0}-----", section);

            var start = pemString.IndexOf(header, StringComparison.Ordinal);
            if (start < 0)
                return null;

            start += header.Length;
            // If the footer is absent, IndexOf gives -1, the difference is negative, and the check
            // below returns null.
            var end = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

            if (end < 0)
                return null;

            return Convert.FromBase64String(pemString.Substring(start, end));
        }

        static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509Key)
        {
            // encoded OID sequence for  PKCS #1 rsaEncryption szOID_RSA_RSA = "1.2.840.113549.1.1.1"
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

            if (x509Key == null)
                return null;
            
            using (MemoryStream mem = new MemoryStream(x509Key))
            {
                using (BinaryReader binr = new BinaryReader(mem))  
                {
                    try
                    {
                        // BinaryReader reads little-endian, so 0x8130 is byte 0x30 (SEQUENCE)
                        // followed by 0x81 (one length byte), and 0x8230 has two length bytes. The
                        // length itself is skipped, and a short-form length returns null.
                        ushort twobytes = binr.ReadUInt16();
                        switch (twobytes)
                        {
                            case 0x8130:
                                binr.ReadByte();
                                break;
                            case 0x8230:
                                binr.ReadInt16();
                                break;
                            default:
                                return null;
                        }

                        // The algorithm identifier must match SeqOID exactly.
                        byte[] seq = binr.ReadBytes(15);
                        if (!CompareBytearrays(seq, SeqOID)) 
                            return null;

                        // Same pattern for the BIT STRING tag 0x03, which must be followed by a
                        // zero unused-bits byte.
                        twobytes = binr.ReadUInt16();
                        if (twobytes == 0x8103)
                        {
                            binr.ReadByte();
                        }
                        else if (twobytes == 0x8203)
                        {
                            binr.ReadInt16();
                        }
                        else
                        {
                            return null;
                        }

                        if (binr.ReadByte() != 0x00)
                        {
                            return null;
                        }


                        // Header of the inner sequence that holds the modulus and exponent.
                        twobytes = binr.ReadUInt16();
                        if (twobytes == 0x8130)
                        {
                            binr.ReadByte();
                        }
                        else if (twobytes == 0x8230)
                        {
                            binr.ReadInt16();
                        }
                        else
                        {
                            return null;
                        }

                        // The modulus INTEGER (tag 0x02) with a one- or two-byte length.
                        twobytes = binr.ReadUInt16();
                        byte lowbyte = 0x00;
                        byte highbyte = 0x00;

                        if (twobytes == 0x8102)
                        {
                            lowbyte = binr.ReadByte();
                        }
                        else if (twobytes == 0x8202)
                        {
                            highbyte = binr.ReadByte();
                            lowbyte = binr.ReadByte();
                        }
                        else
                        {
                            return null;
                        }

                        // The length bytes form a little-endian int: for 0x82 0x01 0x01, highbyte
                        // and lowbyte are both 0x01, giving 257.
                        byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };
                        int modsize = BitConverter.ToInt32(modint, 0);

                        // Peeks one byte and steps back. A leading zero, which DER adds to keep
                        // the integer positive, is skipped, so 257 becomes 256 modulus bytes.
                        var firstbyte = binr.ReadByte();
                        binr.BaseStream.Seek(-1, SeekOrigin.Current);

                        if (firstbyte == 0x00)
                        {
                            binr.ReadByte();
                            modsize -= 1;
                        }

                        byte[] modulus = binr.ReadBytes(modsize);

                        if (binr.ReadByte() != 0x02)
                            return null;

                        // The exponent length is read as one short-form byte, e.g. 3 for the bytes
                        // 0x01 0x00 0x01.
                        int expbytes = binr.ReadByte();
                        byte[] exponent = binr.ReadBytes(expbytes);

                        var rsa = new RSACryptoServiceProvider();
                        RSAParameters rsaKeyInfo = new RSAParameters
                        {
                            Modulus = modulus,
                            Exponent = exponent
                        };
                        rsa.ImportParameters(rsaKeyInfo);

                        return rsa;
                    }
                    catch (Exception)
                    {
                        // Reading past the end of the data or a failed import also yields null.
                        return null;
                    }
                }
            }
        }
    }
}
