/*
 * Restores the plain password inside a connection string from its encoded form, using a string of
 * digits as the key; an empty key returns the connection string unchanged. GetSqlConnString finds
 * and rewrites the password part, and Dekode turns the encoded value back into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privovio.CommonLib
{
    public class PassDecode : IDisposable
    {
        public string GetSqlConnString(string publicNumber, string configConnectionString)
        {
            string s1 = "";
            if (publicNumber != "")
            {
                string[] s2 = configConnectionString.Split(';');
                int i = 0;
                foreach (string s in s2)
                {
                    i = i + 1;
                    // Matching is case-sensitive; if no part contains "password", i ends at the
                    // part count and the last part is rewritten.
                    if (s.Contains("password")) break;
                }
                string s3 = s2[i - 1].Replace(" ", "");
                string s4 = Dekode(s3.Replace("password=", ""), publicNumber);
                s2[i - 1] = $"password={s4}";
                s1 = string.Join(";", s2);
            }
            else
            {
                s1 = configConnectionString;
            }
            return s1;
        }

        public string Dekode(string h, string klucz)
        {
            // Only 30-character values are decoded; any other length, such as a plain password,
            // comes back unchanged.
            if (h.Length != 30) return h;
            string s = "";
            for (int i = 1; i <= 15; i++)
            {
                int j = i * 2 - 1;
                string k = $"{h[j - 1]}{h[j]}";
                int x = int.Parse(k, System.Globalization.NumberStyles.HexNumber);
                s = s + Convert.ToChar(x).ToString();
            } //decode BitToHex
            h = s;
            int dlHaha;
            string werWyj;
            // The second decoded character holds the output length plus 100, e.g. code 105 means 5
            // characters, and is removed before the shift.
            dlHaha = h[1] - 100;
            h = h.Remove(1, 1);
            werWyj = "";
            for (int i = 0; i < dlHaha; i++)
            {
                int a1 = h[i];
                int z = Convert.ToInt16(klucz[i].ToString());
                // Key digit d adds d to the character code and 0 subtracts 1, e.g. 'a' with digit
                // 3 gives 'd'; the key needs a digit for every output character.
                if (z == 0) z = -1;
                werWyj = werWyj + Convert.ToChar((a1 + z)).ToString();
            }
            return werWyj;
        }

        public void Dispose()
        {
        }
    }
}
