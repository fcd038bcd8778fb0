/*
 * Decides whether the app is registered and carries out online activation. Activate posts the
 * unlock code and a hashed machine id as JSON and checks the signed reply with Verify. It then
 * stores the activation text and its signature under a per-user registry key. IsRegistered
 * re-reads those two values and accepts them only when the signature verifies and the text names
 * this product and this machine id. Field reads single string values out of the JSON replies.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

// Licensing: an unlock code is exchanged online for an ECDSA P-256 signed
// activation bound to a hashed machine id, cached in the registry; no expiry date.
static class Lic
{
    public const string Product = "tallavex";
    public const string BuyUrl = "https://www.vendor.example/buy-tallavex";
    public const string ResellersUrl = "https://reseller.example/resellers.html";
    public const string DefaultActivateUrl = "https://n8n.vendor.example/webhook/addon-activate";
    const string PublicKeyHex = "04e3272db65a787397ced4190fd009bac1753220fc37ca63450cabc0541b8b85749edc9970ccd811a111e8fe2e30a2034e1c9882c45ab18b08ada7f01573409036";
    const string RegKey = @"Software\pelvoDex USA\tallaVex";

    // Activation endpoint: default below, overridable by an
    // ActivateUrl=... line in tallavex.ini.
    public static string ActivateUrl()
    {
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tallavex.ini");
        if (File.Exists(ini))
            foreach (string l in File.ReadAllLines(ini))
                if (l.StartsWith("ActivateUrl=", StringComparison.OrdinalIgnoreCase))
                    return l.Substring(12).Trim();
        return DefaultActivateUrl;
    }

    // ---- machine identity ----
    // The Windows MachineGuid, hashed.
    public static string MachineId()
    {
        // If the registry read fails, src stays empty and the hash covers only the prefix.
        string src = "";
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the same value a
            // 64-bit one would.
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                src = (string)k.GetValue("MachineGuid", "");
        }
        catch { }
        // Keeps the first 32 hex characters, which are 16 of the 32 hash bytes.
        return Hex(Sha256("tallaVex|" + src)).Substring(0, 32);
    }

    // ---- signature check ----
    // The raw public key is imported as a CNG ECDSA P-256 public blob.
    static bool Verify(string payload, string sigB64)
    {
        // An empty payload or signature, bad base64 or any import error all count as not verified
        // instead of throwing.
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sigB64)) return false;
        try
        {
            byte[] raw = FromHex(PublicKeyHex);
            // The blob is an 8-byte header, a 32-bit magic value followed by the 32-byte
            // coordinate length, and then X and Y. The first byte of the 65-byte key is skipped,
            // so only the 64 coordinate bytes are copied.
            byte[] blob = new byte[8 + 64];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Array.Copy(raw, 1, blob, 8, 64);
            using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ec = new ECDsaCng(k))
            {
                ec.HashAlgorithm = CngAlgorithm.Sha256;
                // The check runs over the UTF-8 bytes of the exact stored text, so any change to
                // the activation string, even in whitespace, fails it.
                return ec.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sigB64));
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns false when the key is missing, a value is empty, the signature fails, or the text
    /// lacks the exact product and machine fields. The substring tests match only JSON written with
    /// no space after each colon.
    /// </summary>
    public static bool IsRegistered()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                if (k == null) return false;
                string act = (string)k.GetValue("Activation", "");
                string sig = (string)k.GetValue("Signature", "");
                return Verify(act, sig) && act.Contains("\"product\":\"tallavex\"")
                    && act.Contains("\"machine\":\"" + MachineId() + "\"");
            }
        }
        catch { return false; }
    }

    // Returns null on success, else a message for the user.
    public static string Activate(string code)
    {
        // The code is trimmed and upper-cased first. A code shorter than 10 characters is refused
        // without a network call.
        code = code.Trim().ToUpperInvariant();
        if (code.Length < 10)
            return "Please enter the unlock code from your tallaVex purchase email.";

        string req = "{\"product\":\"tallavex\",\"code\":\"" + Json(code) + "\"" +
                     ",\"machine\":\"" + MachineId() + "\",\"version\":\"1.0\"}";
        string body;
        try
        {
            // Sets TLS 1.2 for the whole process before the request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Encoding = Encoding.UTF8;
                body = wc.UploadString(ActivateUrl(), req);
            }
        }
        catch (WebException ex)
        {
            string serverMsg = "";
            // An HTTP error reply may carry a JSON message. That message is shown in place of the
            // generic connection text.
            if (ex.Response != null)
                using (StreamReader r = new StreamReader(ex.Response.GetResponseStream()))
                    serverMsg = r.ReadToEnd();
            string m = Field(serverMsg, "message");
            return m != "" ? m : "tallaVex could not reach the pelvoDex USA activation service. Check the internet connection and try again.";
        }

        // Any reply whose status is not ok counts as refused, and the server's message is shown
        // when it sent one.
        if (Field(body, "status") != "ok")
        {
            string msg = Field(body, "message");
            return msg != "" ? msg : "The unlock code was not accepted.";
        }

        string act = Field(body, "activation");
        string sig = Field(body, "signature");
        // The signed activation must also name this machine before it is stored, so a reply for
        // another id is not saved.
        if (!Verify(act, sig) || !act.Contains("\"machine\":\"" + MachineId() + "\""))
            return "The activation reply could not be verified. Please contact support@vendor.example.";

        // CreateSubKey opens or creates the per-user key. Both values are written exactly as
        // received, keeping the text the signature covers.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
        {
            k.SetValue("Activation", act);
            k.SetValue("Signature", sig);
        }
        return null;
    }

    /// <summary>
    /// Returns the string value after the first occurrence of the quoted name. It returns an empty
    /// string for empty input, an absent name or a value that is not a string. Backslash-n,
    /// backslash-t and backslash-u with four hex digits are decoded, and any other escaped
    /// character is kept as itself. E.g. {"status": "ok"} with name status gives ok.
    /// </summary>
    public static string Field(string json, string name)
    {
        if (string.IsNullOrEmpty(json)) return "";
        string pat = "\"" + name + "\"";
        int i = json.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return "";
        i = json.IndexOf(':', i + pat.Length);
        if (i < 0) return "";
        i++;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        if (i >= json.Length || json[i] != '"') return "";
        StringBuilder sb = new StringBuilder();
        i++;
        while (i < json.Length)
        {
            char c = json[i];
            if (c == '\\' && i + 1 < json.Length)
            {
                char e = json[++i];
                if (e == 'u' && i + 4 < json.Length)
                {
                    sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16));
                    i += 4;
                }
                else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
            }
            else if (c == '"') break;
            else sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes backslashes and double quotes before the code is placed inside the request string.
    /// </summary>
    static string Json(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
    static byte[] Sha256(string s) { using (SHA256 h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s)); }
    static string Hex(byte[] b) { return string.Concat(System.Linq.Enumerable.Select(b, x => x.ToString("x2"))); }
    /// <summary>
    /// Reads two hex characters per byte, so an odd trailing character is ignored.
    /// </summary>
    static byte[] FromHex(string h)
    {
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        return b;
    }
}
