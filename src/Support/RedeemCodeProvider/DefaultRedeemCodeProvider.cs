using System.Security.Cryptography;
using System.Text;

namespace CALNELIA.AppCore.Support.RedeemCodeProvider;

public class DefaultRedeemCodeProvider : IRedeemCodeProvider
{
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
            int num = codeLen * 5 / 8;
            int num2 = num - 6;
            for (int i = 0; i < codeCount; i++)
            {
                int num3 = codeIndex + i;
                byte[] array = new byte[num2];
                for (int j = 0; j < num2; j++)
                {
                    double num4 = (double)RandomNumberGenerator.GetInt32(1, 255) / 255.0;
                    array[j] = (byte)(num4 * 255.0);
                }

                ByteHapper byteHapper = ByteHapper.CreateBytes(num);
                byteHapper.AppendNumber(groupId).AppendNumber(num3).AppendBytes(array);
                byte value = (byte)(byteHapper.GetSum() % 255);
                byteHapper.AppendNumber(value);
                for (int k = 0; k < 5; k++)
                {
                    byteHapper.bytes[k] = (byte)(byteHapper.bytes[k] ^ byteHapper.bytes[5 + k % num2]);
                }

                byte[] bytes = Encoding.ASCII.GetBytes(password);
                for (int l = 0; l < byteHapper.bytes.Length; l++)
                {
                    byteHapper.bytes[l] = (byte)(byteHapper.bytes[l] ^ bytes[l % bytes.Length]);
                }

                byte[] array2 = new byte[codeLen];
                for (int m = 0; m < byteHapper.bytes.Length; m++)
                {
                    for (int n = 0; n < 8; n++)
                    {
                        int num5 = m * 8 + n;
                        int num6 = num5 / 5;
                        int num7 = num5 % 5;
                        byte b = (byte)Math.Pow(2.0, n);
                        byte b2 = (byte)(((byteHapper.bytes[m] & b) == b) ? 1u : 0u);
                        array2[num6] = (byte)(array2[num6] | (b2 << num7));
                    }
                }

                StringBuilder stringBuilder = new StringBuilder();
                byte[] array3 = array2;
                foreach (byte b3 in array3)
                {
                    stringBuilder.Append("abcdefghijklmnopqrstuvwxyz23456789".Substring(b3, 1));
                }

                list.Add(stringBuilder.ToString());
            }

            return list;
        }
    }

    public bool Verify(string code, string password = "YOUR_REDEEM_CODE_PASSWORD")
    {
        if (string.IsNullOrEmpty(code) || code.Length < 12)
        {
            return false;
        }

        int length = code.Length;
        byte[] array = new byte[length];
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = (byte)"abcdefghijklmnopqrstuvwxyz23456789".IndexOf(code[i]);
        }

        int num = length * 5 / 8;
        int num2 = num - 6;
        byte[] array2 = new byte[num];
        for (int j = 0; j < array2.Length; j++)
        {
            for (int k = 0; k < 8; k++)
            {
                int num3 = j * 8 + k;
                int num4 = num3 / 5;
                int num5 = num3 % 5;
                byte b = (byte)Math.Pow(2.0, num5);
                byte b2 = (byte)(((array[num4] & b) == b) ? 1u : 0u);
                array2[j] = (byte)(array2[j] | (b2 << k));
            }
        }

        byte[] bytes = password.GetBytes();
        for (int l = 0; l < array2.Length; l++)
        {
            array2[l] = (byte)(array2[l] ^ bytes[l % bytes.Length]);
        }

        for (int m = 0; m < 5; m++)
        {
            array2[m] = (byte)(array2[m] ^ array2[5 + m % num2]);
        }

        int num6 = 0;
        for (int n = 0; n < array2.Length - 1; n++)
        {
            num6 += array2[n];
        }

        return (byte)(num6 % 255) == array2[array2.Length - 1];
    }
}
