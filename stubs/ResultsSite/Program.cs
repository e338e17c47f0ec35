// Stand-in for the school's results site https://results.daltelin-edu.example, a server that can't be had here.
// It listens on 127.0.0.1 as the proxy that http_proxy names, answers CONNECT to the site with 200 and then
// serves TLS itself, with a self-signed certificate that it makes at start and writes as PEM for cert-sync.
// POST /api/scans keeps a valid scan and answers its link; GET /r/<id> gives that scan back.
// Usage: ResultsSite <port> <certificate.pem>
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

const string Site = "results.daltelin-edu.example";
var request = new CertificateRequest("CN=" + Site, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(Site); request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0])); listener.Start();
File.WriteAllText(args[1], certificate.ExportCertificatePem());
var scans = new ConcurrentDictionary<string, string>();
while (true) { var client = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(client)); }

async Task Serve(TcpClient client) {
    using (client) try {
        var proxy = client.GetStream();
        if (!(await ReadHead(proxy)).StartsWith($"CONNECT {Site}:443 ")) return;
        await proxy.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        using var tls = new SslStream(proxy); await tls.AuthenticateAsServerAsync(certificate);
        var head = (await ReadHead(tls)).Split("\r\n"); var line = head[0].Split(' ');
        var length = head.Where(header => header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(header => int.Parse(header[15..])).FirstOrDefault();
        var body = new byte[length]; await tls.ReadExactlyAsync(body); var scan = Encoding.UTF8.GetString(body);
        var (code, answer) = (line[0], line[1]) switch {
            ("POST", "/api/scans") when Valid(scan) => (200, JsonSerializer.Serialize(new { url = $"https://{Site}/r/{Add(scan)}" })),
            ("POST", "/api/scans") => (400, "{}"),
            ("GET", var path) when path.StartsWith("/r/") && scans.TryGetValue(path[3..], out var stored) => (200, stored),
            _ => (404, "{}") };
        Console.WriteLine($"{head[0]} -> {code}");
        var bytes = Encoding.UTF8.GetBytes(answer);
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(HttpStatusCode)code}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n").Concat(bytes).ToArray());
    } catch (Exception error) { Console.Error.WriteLine(error.Message); }
}

string Add(string scan) { var id = Guid.NewGuid().ToString("N"); scans[id] = scan; return id; }

// A scan needs a name of two words or more, an e-mail with @, consent, and at least one processor in its report.
static bool Valid(string body) {
    try { var scan = JsonDocument.Parse(body).RootElement; var cpu = scan.GetProperty("report").GetProperty("cpu");
        return scan.GetProperty("fullName").GetString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1 && scan.GetProperty("accountEmail").GetString().Contains('@')
            && scan.GetProperty("consent").GetBoolean() && cpu.ValueKind == JsonValueKind.Array && cpu.GetArrayLength() > 0; }
    catch (Exception) { return false; }
}

static async Task<string> ReadHead(Stream stream) {
    var head = new StringBuilder(); var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
    return head.ToString().TrimEnd();
}
