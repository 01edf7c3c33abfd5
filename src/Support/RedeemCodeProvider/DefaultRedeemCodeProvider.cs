/*
 * Generates and checks redeem codes built from a group id, a code number, random bytes and a
 * checksum. Create scrambles the first five bytes with the random ones, XORs everything with the
 * repeating password bytes, and spells each 5-bit group as one STRING_TABLE character. Verify
 * undoes these steps in reverse order and accepts the code when the last byte matches the
 * checksum.
 */
using System.Security.Cryptography;
using System.Text;

namespace CALNELIA.AppCore.Support.RedeemCodeProvider;

public class DefaultRedeemCodeProvider : IRedeemCodeProvider
{
    /// <summary>
    /// Create indexes this with 5-bit values, so only positions 0 to 31 are chosen.
    /// </summary>
    private const string STRING_TABLE = "abcdefghijklmnopqrstuvwxyz23456789";

    private const int CONVERT_BYTE_COUNT = 5;

    public List<string> Create(byte groupId, int codeCount, int codeLen = 12, int codeIndex = 0, string password = "YOUR_REDEEM_CODE_PASSWORD")
    {
        if (codeLen < 12)
        {
            throw new Exception("创建的兑换码最短12位");
        }
        else
        {
            List<string> list = new List<string>();
            // Each character holds 5 bits; e.g. codeLen 12 gives 60 bits, truncated to 7 whole
            // bytes.
            int byteCount = codeLen * 5 / 8;
            // Six bytes go to the group id, code number and checksum; codeLen 12 leaves 1 random
            // byte, codeLen 16 leaves 4.
            int randomByteCount = byteCount - 6;
            for (int i = 0; i < codeCount; i++)
            {
                int codeNumber = codeIndex + i;
                byte[] randomBytes = new byte[randomByteCount];
                for (int j = 0; j < randomByteCount; j++)
                {
                    double randomRatio = RandomNumberGenerator.GetInt32(1, 255) / 255.0;
                    randomBytes[j] = (byte)(randomRatio * 255.0);
                }

                ByteHapper byteHapper = ByteHapper.CreateBytes(byteCount);
                byteHapper.AppendNumber(groupId).AppendNumber(codeNumber).AppendBytes(randomBytes);
                // Sum of all bytes appended so far, modulo 255, stored as the final byte.
                byte checksum = (byte)(byteHapper.GetSum() % 255);
                byteHapper.AppendNumber(checksum);
                // Mixes the first five bytes with bytes from index 5 on; those source bytes are
                // not changed here, so repeating the loop undoes it, which Verify relies on.
                for (int j = 0; j < CONVERT_BYTE_COUNT; j++)
                {
                    byteHapper.bytes[j] = (byte)(byteHapper.bytes[j] ^ byteHapper.bytes[CONVERT_BYTE_COUNT + j % randomByteCount]);
                }

                byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
                for (int j = 0; j < byteHapper.bytes.Length; j++)
                {
                    byteHapper.bytes[j] = (byte)(byteHapper.bytes[j] ^ passwordBytes[j % passwordBytes.Length]);
                }

                byte[] charIndexes = new byte[codeLen];
                // Bit k of byte j, counted from the lowest bit, lands in bit (j*8+k)%5 of
                // character (j*8+k)/5; e.g. byte 1 bit 2 is bit 10, character 2 bit 0.
                for (int j = 0; j < byteHapper.bytes.Length; j++)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        int bitIndex = j * 8 + k;
                        int charIndex = bitIndex / 5;
                        int charBit = bitIndex % 5;
                        byte mask = (byte)Math.Pow(2.0, k);
                        byte bit = (byte)(((byteHapper.bytes[j] & mask) == mask) ? 1u : 0u);
                        charIndexes[charIndex] = (byte)(charIndexes[charIndex] | (bit << charBit));
                    }
                }

                StringBuilder stringBuilder = new StringBuilder();
                foreach (byte charIndex in charIndexes)
                {
                    stringBuilder.Append(STRING_TABLE.Substring(charIndex, 1));
                }

                list.Add(stringBuilder.ToString());
            }

            return list;
        }
    }

    public bool Verify(string code, string password = "YOUR_REDEEM_CODE_PASSWORD")
    {
        // Codes under 12 characters are rejected, matching Create's minimum.
        if (string.IsNullOrEmpty(code) || code.Length < 12)
        {
            return false;
        }

        int length = code.Length;
        byte[] charIndexes = new byte[length];
        for (int i = 0; i < charIndexes.Length; i++)
        {
            charIndexes[i] = (byte)STRING_TABLE.IndexOf(code[i]);
        }

        int byteCount = length * 5 / 8;
        int randomByteCount = byteCount - 6;
        byte[] codeBytes = new byte[byteCount];
        // Rebuilds bit j of byte i from bit (i*8+j)%5 of character (i*8+j)/5, the inverse of
        // Create's packing.
        for (int i = 0; i < codeBytes.Length; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                int bitIndex = i * 8 + j;
                int charIndex = bitIndex / 5;
                int charBit = bitIndex % 5;
                byte mask = (byte)Math.Pow(2.0, charBit);
                byte bit = (byte)(((charIndexes[charIndex] & mask) == mask) ? 1u : 0u);
                codeBytes[i] = (byte)(codeBytes[i] | (bit << j));
            }
        }

        byte[] passwordBytes = password.GetBytes();
        for (int i = 0; i < codeBytes.Length; i++)
        {
            codeBytes[i] = (byte)(codeBytes[i] ^ passwordBytes[i % passwordBytes.Length]);
        }

        for (int i = 0; i < CONVERT_BYTE_COUNT; i++)
        {
            codeBytes[i] = (byte)(codeBytes[i] ^ codeBytes[CONVERT_BYTE_COUNT + i % randomByteCount]);
        }

        int sum = 0;
        for (int i = 0; i < codeBytes.Length - 1; i++)
        {
            sum += codeBytes[i];
        }

        // Compares the last byte with the modulo-255 sum of all earlier ones.
        return (byte)(sum % 255) == codeBytes[codeBytes.Length - 1];
    }
}
