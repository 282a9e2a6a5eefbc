using System;
using System.Text;

namespace LanroLio
{
    /// <summary>
    /// Keeps the server address out of plain sight inside info.json. Keyed on the realm name.
    /// </summary>
    static class Scramble
    {
        public static string Decode(string hex, string realmName)
        {
            // Changing the "LanroLio-" prefix or the realm name changes the key, so both sides
            // must agree.
            byte[] key = Encoding.UTF8.GetBytes("LanroLio-" + realmName);
            // An odd-length hex string drops its last character.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(Convert.ToByte(hex.Substring(i * 2, 2), 16) ^ key[i % key.Length] ^ ((i * 7 + 13) & 0xFF));
            return Encoding.UTF8.GetString(data);
        }
    }
}
