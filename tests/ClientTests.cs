using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;
using Xunit;

// Talvivio.Mcp: McpSession + HttpTransport against the Streamable HTTP stand-in.
public class ClientTests
{
    /// <summary>
    /// The caller disposes the returned Programa, which ends the server; EsperaPuerto blocks until
    /// the port accepts connections, so the first request does not race the start.
    /// </summary>
    private static (Programa, string) Servidor(bool sse)
    {
        int puerto = Programa.PuertoLibre();
        Programa p = sse ? new Programa("HttpMcpServer", "--port", puerto.ToString(), "--sse")
                         : new Programa("HttpMcpServer", "--port", puerto.ToString());
        Programa.EsperaPuerto(puerto);
        return (p, "http://127.0.0.1:" + puerto + "/mcp");
    }

    private static McpSession Saluda(HttpTransport t)
    {
        Assert.True(t.Open());
        McpSession s = new McpSession(t);
        // The reader is started before Initialize, which then waits up to 10000 ms for its reply.
        s.StartReader();
        RpcResponse hola = s.Initialize("tests", "1.0", 10000);
        Assert.False(hola.IsError, hola.ErrorMessage);
        return s;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SaludaListaLlamaYCierraLaSesion(bool sse)
    {
        var (servidor, url) = Servidor(sse);
        using (servidor)
        {
            HttpTransport t = new HttpTransport(url, null, 10);
            McpSession s = Saluda(t);
            Assert.Contains("http-stub", s.ServerInfo);
            // The server hands out a session id during initialize, and the transport keeps it for
            // later requests.
            Assert.NotEqual("", t.SessionId);

            McpToolList lista = McpTools.List(s, 10000);
            Assert.True(lista.Ok);
            Assert.Equal(2, lista.Count);

            McpToolCall suma = McpTools.Call(s, "add", "{\"a\":2,\"b\":40}", 10000);
            Assert.True(suma.Ok);
            Assert.False(suma.IsError);
            Assert.Contains("\"42\"", suma.ContentJson);
            if (sse)
            {
                // echo's log goes before its reply on the same event stream, each an event of its own.
                Assert.True(McpTools.Call(s, "echo", "{\"text\":\"hola\"}", 5000).Ok);
                Assert.Contains(s.Notifications, n => n.Contains("echo: hola"));
            }

            string sesion = t.SessionId;
            // The reader is stopped before Close so that no read is pending when the transport
            // shuts down.
            s.StopReader();
            t.Close();
            // Close sent the DELETE: the server no longer knows the session.
            var cabeceras = new Dictionary<string, string> { { HttpTransport.SESSION_HEADER, sesion } };
            // A plain POST that carries the old session id; a 404 shows the server dropped the
            // session when the transport closed.
            HttpReply despues = Http.Post(url, JsonRpc.BuildRequest("9", "ping", ""), "application/json", cabeceras, 10, "");
            Assert.Equal(404, despues.Status);
        }
    }

    [Fact]
    public void UnaSesionQueElServidorOlvidoEsUnErrorDeTransporte()
    {
        var (servidor, url) = Servidor(false);
        using (servidor)
        {
            HttpTransport t = new HttpTransport(url, null, 10);
            McpSession s = Saluda(t);
            // The session is deleted behind the client's back, so the client still holds an id the
            // server no longer knows.
            var cabeceras = new Dictionary<string, string> { { HttpTransport.SESSION_HEADER, t.SessionId } };
            Assert.Equal(200, Http.Delete(url, cabeceras, 10, "").Status);

            // The call fails as an RPC error and not as a transport failure, and the server's
            // message tells the client to initialize again.
            McpToolCall r = McpTools.Call(s, "add", "{\"a\":1,\"b\":1}", 10000);
            Assert.False(r.Ok);
            Assert.Equal(McpTools.RPC_ERROR, r.Reason);
            Assert.Contains("initialize", r.RpcMessage);
            // Greeting again, as the message says, opens a new session.
            Assert.False(s.Initialize("tests", "1.0", 10000).IsError);
            Assert.True(McpTools.Call(s, "add", "{\"a\":1,\"b\":1}", 10000).Ok);
            t.Close();
        }
    }

    [Fact]
    public void UnErrorDeLaHerramientaNoEsUnErrorDeRpc()
    {
        var (servidor, url) = Servidor(false);
        using (servidor)
        {
            HttpTransport t = new HttpTransport(url, null, 10);
            McpSession s = Saluda(t);

            // A missing "b" is reported by the tool itself: the RPC succeeds (Ok) and the result
            // is flagged with IsError, with the complaint in its content.
            McpToolCall queja = McpTools.Call(s, "add", "{\"a\":1}", 10000);
            Assert.True(queja.Ok);
            Assert.True(queja.IsError);
            Assert.Contains("b", queja.ContentJson);

            // An unknown tool is refused at the protocol level instead, with Ok false and JSON-RPC
            // code -32602.
            McpToolCall noEsta = McpTools.Call(s, "nope", "{}", 10000);
            Assert.False(noEsta.Ok);
            Assert.Equal(McpTools.RPC_ERROR, noEsta.Reason);
            Assert.Equal(-32602, noEsta.RpcCode);

            // A name with a space gets its own reason, INVALID_TOOL_NAME, distinct from RPC_ERROR.
            Assert.Equal(McpTools.INVALID_TOOL_NAME, McpTools.Call(s, "a b", "{}", 10000).Reason);
            t.Close();
        }
    }

    [Fact]
    public void UnMensajeDelServidorLlegaPorElFlujoDeVuelta()
    {
        var (servidor, url) = Servidor(false);
        using (servidor)
        {
            HttpTransport t = new HttpTransport(url, null, 10);
            McpSession s = Saluda(t);
            // Opens the server-to-client stream; the 300 ms pause gives it time to be in place
            // before echo triggers a server message.
            Assert.True(t.OpenReturnStream());
            Thread.Sleep(300);
            Assert.True(McpTools.Call(s, "echo", "{\"text\":\"hola\"}", 10000).Ok);

            string aviso = null;
            Stopwatch reloj = Stopwatch.StartNew();
            // Other notifications may be queued first, so lines are dequeued until one with method
            // notifications/message turns up, giving up after 10 s.
            while (aviso == null && reloj.ElapsedMilliseconds < 10000)
            {
                string linea;
                if (s.Notifications.TryDequeue(out linea) && Json.StringProperty(linea, "method") == "notifications/message") aviso = linea;
                else Thread.Sleep(50);
            }
            Assert.NotNull(aviso);
            Assert.Contains("echo: hola", aviso);
            s.StopReader();
            t.Close();
        }
    }

    [Fact]
    public void LasReglasDeJsonYJsonRpc()
    {
        // The id is matched whether the server echoes it as a number or as a string.
        Assert.Equal("7", Json.StringProperty("{\"id\":7}", "id"));
        // The number 7 and the string "7" both read back as "7", and a missing property reads as
        // an empty string rather than null.
        Assert.Equal("7", Json.StringProperty("{\"id\":\"7\"}", "id"));
        Assert.Equal("", Json.RawProperty("{\"a\":1}", "b"));
        Assert.Equal("{\"x\":[1,2]}", Json.RawProperty("{\"a\":{\"x\":[1,2]}}", "a"));
        Assert.False(Json.HasProperty("no es json", "id"));
        // Json.Text produces a quoted JSON string with the inner quote escaped.
        Assert.Equal("\"a\\\"b\"", Json.Text("a\"b"));
        Assert.Equal(3, Json.CountArrayItems("[1,{},\"x\"]"));

        // With empty params the notification carries no "params" member at all.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", JsonRpc.BuildNotification("notifications/initialized", ""));
        Assert.Equal("1", Json.StringProperty(JsonRpc.BuildRequest("1", "ping", "{}"), "id"));

        // Parse separates the two reply shapes: an "error" object sets IsError with code and
        // message, and a "result" keeps its raw JSON in ResultJson.
        RpcResponse error = JsonRpc.Parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":-32601,\"message\":\"no\"}}");
        Assert.True(error.IsError);
        Assert.Equal(-32601, error.ErrorCode);
        Assert.Equal("no", error.ErrorMessage);
        RpcResponse bien = JsonRpc.Parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"ok\":true}}");
        Assert.False(bien.IsError);
        Assert.Equal("{\"ok\":true}", bien.ResultJson);
    }

    [Fact]
    public void LaHuellaRechazaUnCertificadoQueNoEsElSuyoYAceptaElQueSi()
    {
        using RSA rsa = RSA.Create(2048);
        // A throwaway self-signed certificate, valid from a day before to a day after now, so its
        // validity never depends on clock skew.
        CertificateRequest pedido = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 efimero = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(efimero.Export(X509ContentType.Pfx), null);
        // The pin is the SHA-256 of the certificate's DER bytes as uppercase hex, 64 characters.
        string huella = Convert.ToHexString(SHA256.HashData(cert.RawData));

        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        // Serves two connections, one for each transport below that actually connects; sinFormato
        // never opens.
        Task servidor = Task.Run(() => ServirTls(escucha, cert, 2));
        string url = "https://127.0.0.1:" + puerto + "/mcp";

        HttpTransport sinFormato = new HttpTransport(url, null, 5);
        // A pin that is not 64 hex digits is refused when it is set.
        Assert.False(sinFormato.PinCertificate("AB:CD"));

        HttpTransport otra = new HttpTransport(url, null, 5);
        // A pin of the right shape that is not this certificate's hash is accepted when set; the
        // mismatch then shows up as a failed Send, not a failed Open.
        Assert.True(otra.PinCertificate(new string('0', 64)));
        Assert.True(otra.Open());
        Assert.False(otra.Send(JsonRpc.BuildRequest("1", "ping", "")));
        otra.Close();

        HttpTransport buena = new HttpTransport(url, null, 5);
        // Lowercase hex is accepted for the right fingerprint, so the comparison ignores case.
        Assert.True(buena.PinCertificate(huella.ToLowerInvariant()));
        Assert.True(buena.Open());
        Assert.True(buena.Send(JsonRpc.BuildRequest("1", "ping", "")), buena.LastError);
        Assert.Contains("\"result\"", buena.ReadLine(2000));
        buena.Close();
        escucha.Stop();
    }

    // A TLS listener that answers every request with one JSON-RPC reply.
    private static void ServirTls(TcpListener escucha, X509Certificate2 cert, int conexiones)
    {
        for (int i = 0; i < conexiones; i++)
        {
            // A client that drops the handshake after a pin mismatch throws here; swallowing it
            // keeps the loop alive for the next connection.
            try
            {
                using TcpClient cliente = escucha.AcceptTcpClient();
                using SslStream tls = new SslStream(cliente.GetStream());
                tls.AuthenticateAsServer(cert);
                StreamReader lector = new StreamReader(tls, Encoding.ASCII);
                int largo = 0;
                string linea;
                while (!string.IsNullOrEmpty(linea = lector.ReadLine()))
                    if (linea.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) largo = int.Parse(linea.Substring(15).Trim());
                char[] cuerpo = new char[largo];
                lector.ReadBlock(cuerpo, 0, largo);
                byte[] respuesta = Encoding.ASCII.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"result\":{}}");
                byte[] cabecera = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + respuesta.Length + "\r\nConnection: close\r\n\r\n");
                tls.Write(cabecera);
                tls.Write(respuesta);
                tls.Flush();
            }
            catch (Exception) { }
        }
    }
}
