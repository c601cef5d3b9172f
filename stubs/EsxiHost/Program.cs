// Stand-in for an ESXi host's datastore browser (https://HOST/folder/...), the pages that the
// program and the stand-in SDK (stubs/Vim25) read. Each subfolder of DATASTORES is a datastore.
//   dotnet run --project stubs/EsxiHost -- DATASTORES PORT USER PASSWORD
// serves https://127.0.0.1:PORT with a self-signed certificate made at start, behind HTTP Basic.

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: EsxiHost DATASTORES PORT USER PASSWORD");
    return 2;
}

string root = Path.GetFullPath(args[0]);
string expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));

using RSA key = RSA.Create(2048);
CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options =>
    options.Listen(IPAddress.Loopback, int.Parse(args[1]), listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != expectedAuthorization)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"VMware HTTP server\"";
        return;
    }
    await next();
});

app.MapGet("/folder/{**path}", (string path, string dsName) =>
{
    if (string.IsNullOrEmpty(dsName))
        return string.IsNullOrEmpty(path) ? Listing(root, null) : Results.NotFound();

    string full = Path.GetFullPath(Path.Combine(root, dsName, path ?? ""));
    if (!full.StartsWith(root + Path.DirectorySeparatorChar))
        return Results.NotFound();
    if (File.Exists(full))
        return Results.File(full, "application/octet-stream");
    if (Directory.Exists(full))
        return Listing(full, dsName);
    return Results.NotFound();
});

app.Run();
return 0;

// Header line, then one row per entry in name order; a folder's name ends in '/' and its size is '-'.
// Without a datastore the entries are the datastores themselves.
IResult Listing(string folder, string dsName)
{
    StringBuilder html = new StringBuilder();
    html.Append("<html><head><title>Datastore browser</title></head><body><table>\n");
    IEnumerable<string> entries = Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.Ordinal);
    foreach (string entry in entries)
    {
        bool isFolder = Directory.Exists(entry);
        string name = Path.GetFileName(entry);
        string href = string.IsNullOrEmpty(dsName)
            ? "/folder?dcPath=ha-datacenter&amp;dsName=" + Uri.EscapeDataString(name)
            : "/folder/" + string.Join("/", Path.GetRelativePath(Path.Combine(root, dsName), entry).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))
                + "?dcPath=ha-datacenter&amp;dsName=" + Uri.EscapeDataString(dsName);
        string date = File.GetLastWriteTime(entry).ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);
        string size = isFolder ? "-" : new FileInfo(entry).Length.ToString();
        html.Append("<tr><td><a href=\"" + href + "\">" + WebUtility.HtmlEncode(name) + (isFolder ? "/" : "")
            + "</a></td><td align=\"right\">" + date + "</td><td align=\"right\">" + size + "</td></tr>\n");
    }
    html.Append("</table></body></html>\n");
    return Results.Content(html.ToString(), "text/html");
}
