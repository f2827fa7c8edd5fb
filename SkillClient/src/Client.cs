/*
 * Turns command-line arguments into a request, signs it with a persistent RSA key held in the
 * software key store, posts it to the service and prints the reply as JSON. Main sends "sync" as a
 * catalog request. If the reply lists skills, Main reads it as a Catalog, passes it to
 * Synchronizer.Apply and prints the catalog with each entry's ready or problem value filled in.
 * The exit code is 0 on success, 1 when the reply has an error key and 2 when any exception is
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal class Client
{
    /// <summary>
    /// The same named key is reopened on every run, so every request is signed by the same device
    /// key.
    /// </summary>
    const string KeyName = "SkillManager.Ventilation.1";
    static JavaScriptSerializer json = new JavaScriptSerializer();

    /// <summary>
    /// Builds the public key sent with each request: fixed leading bytes, the raw modulus, then
    /// fixed trailing bytes. Because the surrounding bytes are constant, only a 256-byte modulus
    /// with exponent 01-00-01 fits; any other key throws.
    /// </summary>
    static byte[] PublicKey(RSAParameters p)
    {
        if (p.Modulus.Length != 256 || BitConverter.ToString(p.Exponent) != "01-00-01")
            throw new Exception("Формат ключа не поддерживается");
        var output = new List<byte>(new byte[] {0x30,0x82,0x01,0x22,0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,
            0xF7,0x0D,0x01,0x01,0x01,0x05,0x00,0x03,0x82,0x01,0x0F,0x00,0x30,0x82,0x01,0x0A,0x02,0x82,0x01,0x01,0x00});
        output.AddRange(p.Modulus);
        output.AddRange(new byte[] {0x02, 0x03, 0x01, 0x00, 0x01});
        return output.ToArray();
    }

    /// <summary>
    /// Accepted shapes: "activate" alone, "status" or "catalog" alone, "area" with three sizes, or
    /// vent, heat or cold followed by an operation and numeric values.
    /// </summary>
    static string Request(string[] a)
    {
        if (a.Length == 0) throw new Exception("status / activate / area / vent");
        var activateOnly = a.Length == 1 && a[0] == "activate";
        var skill = a.Length >= 2 && (a[0]=="vent" || a[0]=="heat" || a[0]=="cold");
        // This is the vent list; heat and cold replace it just below, and other commands never
        // consult it.
        var operations = new[] {"start","plan","dimensions","axon","equipment",
            "supports","schedule","layout","check","rect","round","bend","straight",
            "transition","cap","insulation","fire","cut","dimension","allocate","unchecked"};
        if (a[0] == "heat") operations = new[] {"status","start","plan","loops","nodes",
            "takeoff","schedule","check","pipe","total","compare"};
        if (a[0] == "cold") operations = new[] {"status","start","plan","axon","takeoff",
            "supports","schedule","check","pipe","total","balance","allocate","unchecked"};
        // An unknown operation is rejected, and more than 97 arguments are refused, which leaves
        // at most 95 numbers.
        if (skill && (Array.IndexOf(operations,a[1]) < 0 || a.Length>98)) throw new Exception("Уточните операцию.");
        var numbers = new List<double>();
        if (skill) for (var i=2;i<a.Length;i++) { double n;
            // A comma becomes a dot, so "1,5" parses as 1.5; no thousands separators or exponents
            // are allowed, and a magnitude above 10000000 is rejected.
            if (!double.TryParse(a[i].Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n) || Math.Abs(n)>10000000 || double.IsNaN(n)) throw new Exception("Допустимы только числовые параметры.");
            numbers.Add(n); }
        var area = a.Length == 4 && a[0] == "area";
        // Every other shape lands here, including "area" with the wrong number of arguments.
        if (!activateOnly && !skill && !area && (a.Length != 1 || (a[0] != "status" && a[0] != "catalog"))) throw new Exception("status / area 500 300 10");
        var size = new double[3];
        // Sizes take no sign and must lie in (0, 1000000]. For example, "area 500 300 10" gives
        // width 500, height 300 and length 10; other commands send zeros.
        if (area) for (var i = 0; i < 3; i++) if (!double.TryParse(a[i + 1].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out size[i]) || size[i] <= 0 || size[i] > 1000000) throw new Exception("Проверьте размеры");
        var creation = new CngKeyCreationParameters { KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None, Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider };
        creation.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        // A new key is 2048-bit, signing-only and non-exportable; only its public parameters leave
        // this method.
        var privateKey = CngKey.Exists(KeyName, creation.Provider) ? CngKey.Open(KeyName, creation.Provider) : CngKey.Create(CngAlgorithm.Rsa, KeyName, creation);
        byte[] payload, signature, body;
        using (privateKey)
        using (var rsa = new RSACng(privateKey))
        {
            // Fields a command does not use stay null or zero; time and nonce make each signed
            // payload distinct.
            var request = new {
                operation = a[0],
                name = activateOnly ? Environment.MachineName : null,
                code = activateOnly ? Console.ReadLine() : null,
                task = skill ? a[1] : null,
                values = numbers,
                time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                nonce = Guid.NewGuid().ToString("N"),
                width = size[0], height = size[1], length = size[2]
            };
            payload = Encoding.UTF8.GetBytes(json.Serialize(request));
            // The exact signed bytes travel base64-encoded beside the signature, so the service
            // can verify them without re-serializing.
            signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            body = Encoding.UTF8.GetBytes(json.Serialize(new {
                @public = Convert.ToBase64String(PublicKey(rsa.ExportParameters(false))),
                body = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(signature) }));
        }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var http = Updater.Request("/client/v1");
        http.Method = "POST"; http.ContentType = "application/json";
        http.Proxy = null;   // напрямую, без прокси
        // These 10-second timeouts override the 15 seconds set by Updater.Request.
        http.AllowAutoRedirect = false; http.Timeout = 10000; http.ReadWriteTimeout = 10000;
        using (var stream = http.GetRequestStream()) stream.Write(body, 0, body.Length);
        WebResponse response;
        // An error status still carries a body, which is returned; only failures with no response
        // propagate.
        try { response = http.GetResponse(); }
        catch (WebException exception) { if (exception.Response == null) throw; response = exception.Response; }
        using (response) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            var sync = args.Length == 1 && args[0] == "sync";
            var output = Request(sync ? new[]{ "catalog" } : args);
            var answer = json.Deserialize<Dictionary<string,object>>(output);
            // Only a reply with skills is re-read as a Catalog, and the re-serialized catalog
            // replaces the raw output.
            if (sync && answer.ContainsKey("skills")) {
                var catalog = json.Deserialize<Catalog>(output);
                Synchronizer.Apply(catalog, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Updater.Home);
                output = json.Serialize(catalog);
            }
            Console.WriteLine(output);
            return answer.ContainsKey("error") ? 1 : 0;
        } catch (Exception exception) {
            // Any exception still yields JSON on standard output, with exit code 2.
            Console.WriteLine(json.Serialize(new { error = "Проверьте подключение и параметры. " + exception.Message }));
            return 2;
        }
    }
}
