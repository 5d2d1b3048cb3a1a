/*
 * Loads mandate rows into a grid through a stored procedure and lets the user pick rows to send to
 * a remote service. On the first GET a startup script clicks the submit button, and the resulting
 * postback fills the grid. For each checked row whose stage is below 9, the send handler builds a
 * small JSON body and encrypts it with a fresh AES key. That key is wrapped with the RSA public
 * key of a certificate found by serial number in LocalMachine\My. The resulting envelope is posted
 * with a bearer token, and the grid is reloaded with an empty filter afterwards.
 */
using RestSharp;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace CRM_For_Live
{
    public partial class Mandate : System.Web.UI.Page
    {
        public static string key = "YOUR_KEY";
        /// <summary>
        /// These static fields are read once, when the type is first used. If any app setting is
        /// missing, the null ToString call throws, and the page fails with a
        /// TypeInitializationException.
        /// </summary>
        static string privateSSl = System.Configuration.ConfigurationManager.AppSettings["private"].ToString();
        static string publicSSl = System.Configuration.ConfigurationManager.AppSettings["public"].ToString();
        static string token = System.Configuration.ConfigurationManager.AppSettings["token"].ToString();
        static string TransUrl = System.Configuration.ConfigurationManager.AppSettings["TransUrl"].ToString();
        /// <summary>
        /// Does the same lookup as RijndaelManagedEncryptionlive.getCertificate, which is the copy
        /// the encryption path uses to get the RSA key.
        /// </summary>
        private static X509Certificate2 getCertificate(string serialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The lookup is by serial number. Passing false for validOnly means expired or untrusted
            // certificates still match. Exactly one match is required, otherwise this throws.
            X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
            store.Close();

            if (certCollection.Count == 1)
            {

                return certCollection[0];
            }
            else if (certCollection.Count > 1)
            {
                throw new Exception(string.Format("More than one certificate with name '{0}' found in store LocalMachine/My.", serialNumber));
            }

            throw new Exception(string.Format("Certificate '{0}' not found in store LocalMachine/My.", serialNumber));
        }
        private static RijndaelManaged GetCryptoAlgorithm()
        {
            var rijAlg = new RijndaelManaged();
            // With PaddingMode.None, any transform built from this object accepts only input whose
            // length is a multiple of the 16-byte block.
            rijAlg.Padding = PaddingMode.None;
            rijAlg.Mode = CipherMode.CBC;
            rijAlg.KeySize = 128;
            rijAlg.BlockSize = 128;
            return rijAlg;
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            // The grid is only filled by the postback this script triggers, so the first view
            // takes two round trips. The selector matches any element whose id contains btnSubmit,
            // which covers the prefixes ASP.NET adds to client ids.
            if (!IsPostBack)
            {

                String script = "$(document).ready(function () { $('[id*=btnSubmit]').click(); });";
                ClientScript.RegisterStartupScript(this.GetType(), "load", script, true);
            }
        }

        protected void Submit(object sender, EventArgs e)
        {
            BindGrid();
        }
        private void BindGrid()
        {
            // On a failure the grid keeps whatever it was last bound to, and the user is told.
            try
            {
                string constr = ConfigurationManager.ConnectionStrings["constr"].ConnectionString;
                DataSet ds = new DataSet();
                using (SqlConnection con = new SqlConnection(constr))
                {
                    con.Open();

                    // The text of TextBox4 is passed unchanged as the only parameter. After a send
                    // it has been cleared, so the procedure then runs with an empty string.
                    // CommandTimeout is in seconds.
                    SqlCommand cmd = new SqlCommand("sp_MandateList_CRM", con);
                    cmd.CommandTimeout = 100000;
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@CommaSepratedMRID", TextBox4.Text));
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);
                    con.Close();
                }
                // If the procedure returns no result set, this indexing throws, and the catch
                // below shows the alert.
                DataTable mandates = ds.Tables[0];

                GridView5.DataSource = mandates;
                GridView5.DataBind();

            }
            catch (Exception)
            {
                ClientScript.RegisterStartupScript(this.GetType(), "error", "alert('The mandate list could not be loaded.');", true);
            }

        }

        protected void chkboxSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            // Copies the header checkbox state onto the CheckBox1 of every row currently bound.
            // Rows that have been paged out are not touched.
            CheckBox ckbHeader = (CheckBox)GridView5.HeaderRow.FindControl("chkboxSelectAll");
            foreach (GridViewRow row in GridView5.Rows)
            {
                CheckBox myCheckBox = (CheckBox)row.FindControl("CheckBox1");
                if (ckbHeader.Checked)
                {
                    myCheckBox.Checked = true;
                }
                else
                {
                    myCheckBox.Checked = false;
                }
            }
        }

        protected void Button5_Click(object sender, EventArgs e)
        {
            BindGrid();
        }

        protected void Btnstn_Click(object sender, EventArgs e)
        {
            // Counts the posts since the last pause. Tracing it: the first post makes it 1 and the
            // second makes it 2. Before the third post it is above 1, so the loop sleeps 10
            // seconds and resets it to 0. As a result there is a pause before the 3rd, 5th, 7th
            // post, and so on.
            int i = 0;
            foreach (GridViewRow row in GridView5.Rows)
            {
                CheckBox rowCheckBox = (CheckBox)row.FindControl("CheckBox1");
                if (rowCheckBox.Checked)
                {
                    Label lblmrid = (Label)row.FindControl("Label2");
                    Label lblstage = (Label)row.FindControl("Label321");
                    Label lblappno = (Label)row.FindControl("Label1");

                    string stage = lblstage.Text;
                    string merchantRequestId = lblmrid.Text;
                    string applicationNo = lblappno.Text;

                    // The stage label must hold an integer. A non-numeric value throws
                    // FormatException here, which ends the loop, so later checked rows are not
                    // sent and the grid is not reloaded.
                    if (Convert.ToInt32(stage) < 9)
                    {
                        getCertificate(publicSSl);
                        //This is post request I need to send Object through Post Request
                        string inputJson = "{\r\n\"ApplicationNo\":\"" + applicationNo + "\",\"MerchantRequestId\":\"" + merchantRequestId + "\"\r\n}";
                        // Passing publicSSl as the serial number means the certificate configured
                        // under the public app setting is the one that wraps the AES key.
                        RijndaelManagedEncryptionlive.Response finalResponse = RijndaelManagedEncryptionlive.EncryptRijndael(inputJson, publicSSl);
                        // Newtonsoft writes the Response property names exactly as declared, so
                        // the receiver sees requestId, encryptedKey, iv and so on in camel case.
                        string asJson = JsonConvert.SerializeObject(finalResponse, Newtonsoft.Json.Formatting.None);
                        if (i > 1)
                        {
                            Thread.Sleep(10000);
                            i = 0;
                        }
                        var client = new RestClient(TransUrl + "/api/JusPayExecuteMandate");
                        var request = new RestRequest(Method.POST);
                        request.AddHeader("authorization", "Bearer " + token);
                        request.AddParameter("application/json", asJson, ParameterType.RequestBody);
                        // The reply is not read, so the loop moves on to the next row whatever the
                        // service returns.
                        client.Execute(request);
                        i++;

                    }
                }
            }
            // Clearing the filter before rebinding makes the grid show what the procedure returns
            // for an empty parameter.
            TextBox4.Text = "";
            BindGrid();
        }

    }
    /// <summary>
    /// Has the same eight string properties as RijndaelManagedEncryptionlive.Response.
    /// </summary>
    public class LiveResponse
    {
        public string requestId { get; set; }
        public string service { get; set; }
        public string encryptedKey { get; set; }
        public string oaepHashingAlgorithm { get; set; }
        public string iv { get; set; }
        public string encryptedData { get; set; }
        public string clientInfo { get; set; }
        public string optionalParam { get; set; }
        public static byte[] Combine(byte[] first, byte[] second)
        {
            // Example: arrays of 16 and 32 bytes give 48 bytes, with the first at offsets 0–15 and
            // the second at 16–47. A null argument throws when its Length is read.
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }


    }

    public class ECollectModelResponse1
    {
        public string SuccessANDRejected { get; set; }
        public string CODE { get; set; }
    }

    /// <summary>
    /// Encryption and decryption here use different keys. EncryptRijndael makes a random key for
    /// every call and ships it RSA-wrapped. DecryptRijndael derives a fixed key from Inputkey and a
    /// salt, so it reads only data encrypted under that derived key.
    /// </summary>
    public class RijndaelManagedEncryptionlive
    {
        internal const string Inputkey = "YOUR_INPUT_KEY";

        public static string encryptionKey = "YOUR_ENCRYPTION_KEY";
        public static string initialisationVector = "YOUR_INITIALISATION_VECTOR";

        public static Response EncryptRijndael(string text, string serialNumber)
        {
            if (string.IsNullOrEmpty(text))
                throw new ArgumentNullException("text");

            // A default RijndaelManaged uses a 256-bit key, a 128-bit block, CBC mode and PKCS7
            // padding. GenerateKey therefore gives 32 random bytes and GenerateIV gives 16.
            var rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.GenerateKey();
            rijndaelManaged.GenerateIV();
            var encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
            var memoryStream = new MemoryStream();

            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
            {
                using (var streamWriter = new StreamWriter(cryptoStream))
                {
                    streamWriter.Write(text);
                }
            }
            // The array is read only after both usings have closed. Disposing the writer flushes
            // the CryptoStream, which writes the final padded block. ToArray still works on a
            // closed MemoryStream.
            string encrypted = Convert.ToBase64String(memoryStream.ToArray());
            byte[] keyBytes = rijndaelManaged.Key;
            X509Certificate2 cert = getCertificate(serialNumber);
            string encryptedKey;
            // The cast throws InvalidCastException if the certificate's public key is not exposed
            // as an RSACryptoServiceProvider.
            using (RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key)
            {
                // false selects PKCS#1 v1.5 padding rather than OAEP, which matches the NONE value
                // sent in oaepHashingAlgorithm. The wrapped key is as long as the RSA modulus: a
                // 2048-bit key gives 256 bytes, which is 344 Base64 characters.
                byte[] encryptedKeyBytes = rsa.Encrypt(keyBytes, false);
                encryptedKey = Convert.ToBase64String(encryptedKeyBytes);
            }
            var response = new Response();
            // Unused fields are set to empty strings so they serialize as "" rather than null.
            response.requestId = "";
            response.encryptedKey = encryptedKey;
            response.clientInfo = "";
            response.oaepHashingAlgorithm = "NONE";
            response.iv = Convert.ToBase64String(rijndaelManaged.IV);
            response.encryptedData = encrypted;
            response.optionalParam = "";
            response.service = "";

            return response;
        }

        public static bool IsBase64String(string base64String)
        {
            // A null argument throws at Trim. Example: any 8 characters from the Base64 alphabet
            // pass, while 6 characters fail the length check. Up to three trailing = signs are
            // accepted.
            base64String = base64String.Trim();
            return (base64String.Length % 4 == 0) && System.Text.RegularExpressions.Regex.IsMatch(base64String, @"^[a-zA-Z0-9\+/]*={0,3}$", System.Text.RegularExpressions.RegexOptions.None);
        }

        public static string DecryptRijndael(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            if (!IsBase64String(cipherText))
                throw new Exception("The cipherText input parameter is not base64 encoded");
            string text;
            // Calls the private factory method below, not the RijndaelManaged constructor, so the
            // key and IV are the derived ones.
            var rijndaelManaged = RijndaelManaged();
            var decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
            byte[] cipher = Convert.FromBase64String(cipherText);
            using (var memoryStream = new MemoryStream(cipher))
            {
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (var streamReader = new StreamReader(cryptoStream))
                    {
                        text = streamReader.ReadToEnd();
                    }
                }
            }           
            return text;
        }
        
        /// <summary>
        /// Rfc2898DeriveBytes uses PBKDF2 with HMAC-SHA1 and 1000 iterations by default, and it
        /// rejects salts shorter than 8 bytes. The key (32 bytes for the default 256-bit size) and
        /// the IV (the next 16 bytes) come from one continuous output stream, so the same password
        /// and salt always give the same pair.
        /// </summary>
        private static RijndaelManaged RijndaelManaged(string salt = "YOUR_SALT")
        {
            if (salt == null)
                throw new ArgumentNullException("salt");
            var saltBytes = Encoding.ASCII.GetBytes(salt);
            var rfc = new Rfc2898DeriveBytes(Inputkey, saltBytes);
            var rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.Key = rfc.GetBytes(rijndaelManaged.KeySize / 8);
            rijndaelManaged.IV = rfc.GetBytes(rijndaelManaged.BlockSize / 8);

            return rijndaelManaged;
        }
       

        public static X509Certificate2 getCertificate(string serialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
            store.Close();

            if (certCollection.Count == 1)
            {

                return certCollection[0];
            }
            else if (certCollection.Count > 1)
            {
                throw new Exception(string.Format("More than one certificate with name '{0}' found in store LocalMachine/My.", serialNumber));
            }

            throw new Exception(string.Format("Certificate '{0}' not found in store LocalMachine/My.", serialNumber));
        }
        /// <summary>
        /// Defines the JSON envelope posted by the send handler. encryptedKey holds the RSA-wrapped
        /// AES key, and iv and encryptedData hold the Base64 IV and ciphertext.
        /// </summary>
        public class Response
        {
            public string requestId { get; set; }
            public string service { get; set; }
            public string encryptedKey { get; set; }
            public string oaepHashingAlgorithm { get; set; }
            public string iv { get; set; }
            public string encryptedData { get; set; }
            public string clientInfo { get; set; }
            public string optionalParam { get; set; }
        }

    }
}
