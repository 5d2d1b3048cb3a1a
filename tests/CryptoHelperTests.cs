/*
 * Checks two helpers of the app. DecryptRijndael must undo an AES encryption whose key and IV are
 * rebuilt from the private Inputkey field and the default salt argument of the private
 * RijndaelManaged method. Combine must join two byte arrays in order.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CRM_For_Live;
using Xunit;

public class CryptoHelperTests
{
    [Fact]
    public void DecryptRijndaelReadsTheInputKeyDerivationAndRefusesBadText()
    {
        var type = typeof(RijndaelManagedEncryptionlive);
        var inputKey = (string)type.GetField("Inputkey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The salt is taken from the default value of the first parameter, so the test follows
        // that default instead of copying it.
        var salt = (string)type.GetMethod("RijndaelManaged", BindingFlags.NonPublic | BindingFlags.Static).GetParameters()[0].DefaultValue;
        var derived = new Rfc2898DeriveBytes(inputKey, Encoding.ASCII.GetBytes(salt));
        // The key and IV come from one derived byte stream: the first 32 bytes are the key and the
        // next 16 are the IV.
        var aes = new RijndaelManaged { Key = derived.GetBytes(32), IV = derived.GetBytes(16) };
        var plain = Encoding.UTF8.GetBytes("{\"ApplicationNo\":\"APP1001\"}");
        var cipher = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));

        Assert.Equal("{\"ApplicationNo\":\"APP1001\"}", RijndaelManagedEncryptionlive.DecryptRijndael(cipher));
        Assert.Throws<ArgumentNullException>(() => RijndaelManagedEncryptionlive.DecryptRijndael(""));
        Assert.Throws<Exception>(() => RijndaelManagedEncryptionlive.DecryptRijndael("not*base64"));
    }

    [Fact]
    public void CombinePutsTheFirstArrayFirst()
    {
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, LiveResponse.Combine(new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }));
    }
}
