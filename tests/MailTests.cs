/*
 * These tests run an in-process SMTP server on a free loopback port and send through
 * Mail.enviarCorreo. The test class itself is the server's message store, and the server's
 * authenticator accepts every login and records its credentials. Each test then checks the return
 * code and message against what the server captured in the instance fields. xUnit creates a new
 * instance for each test, so those fields start empty every time.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using log4net.Config;
using MailGenDotNet;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

public class MailTests : MessageStore {
    /// <summary>
    /// Raw text of each message the server accepted, in arrival order.
    /// </summary>
    private readonly List<string> recibidos = new List<string>();
    /// <summary>
    /// Envelope recipients as user@host, accumulated across all messages.
    /// </summary>
    private readonly List<string> destinatarios = new List<string>();
    /// <summary>
    /// Whether the connection for the last saved message ran over TLS.
    /// </summary>
    private bool seguro;
    /// <summary>
    /// usuario and clave stay null unless the client authenticated; mensaje receives enviarCorreo's
    /// message through ref.
    /// </summary>
    private string usuario, clave, mensaje;

    /// <summary>
    /// Returns Ok for every message, so the client always sees a successful delivery.
    /// </summary>
    public override Task<SmtpResponse> SaveAsync(ISessionContext contexto, IMessageTransaction transaccion, ReadOnlySequence<byte> buffer, CancellationToken ct) {
        seguro = contexto.Pipe.IsSecure;
        destinatarios.AddRange(transaccion.To.Select(m => m.User + "@" + m.Host));
        recibidos.Add(Encoding.UTF8.GetString(buffer.ToArray()));
        return Task.FromResult(SmtpResponse.Ok);
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose the port, which is released again for the server to
    /// take, or left unused so a connection to it fails.
    /// </summary>
    private static int puertoLibre() {
        TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    private int iniciarServidor(X509Certificate2 certificado = null) {
        int puerto = puertoLibre();
        ISmtpServerOptions opciones = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(b => {
            // Unsecure authentication is allowed so the login tests work without TLS.
            b.Endpoint(new IPEndPoint(IPAddress.Loopback, puerto)).AllowUnsecureAuthentication(true);
            // With a certificate, the server offers TLS, which is what EnableSsl clients use.
            if (certificado != null) {
                b.Certificate(certificado);
            }
        }).Build();
        ServiceProvider servicios = new ServiceProvider();
        servicios.Add(this);
        servicios.Add(new DelegatingUserAuthenticator((u, p) => { usuario = u; clave = p; return true; }));
        // The server is not awaited and keeps running in the background for the rest of the
        // process.
        _ = new SmtpServer.SmtpServer(opciones, servicios).StartAsync(CancellationToken.None);
        return puerto;
    }

    /// <summary>
    /// Sends plain text with fixed subject and body, no copies, and the credentials "usuario" and
    /// "secreto", returning the code.
    /// </summary>
    private long enviar(int puerto, string from = "de@prueba.com", string to = "para@prueba.com", string prioridad = null, ArrayList adjuntos = null,
                bool ssl = false, bool validar = false, bool autenticar = false, string dominio = null) {
        long codigo = -1;
        new Mail().enviarCorreo(from, to, null, "asunto", "cuerpo", false, prioridad, adjuntos, "127.0.0.1", puerto, ssl, validar, autenticar, dominio, "usuario", "secreto", ref codigo, ref mensaje);
        return codigo;
    }

    [Fact]
    public void enviaCorreoCompletoYLoRegistraCifrado() {
        int puerto = iniciarServidor();
        Mail mail = new Mail();
        MemoryAppender memoria = new MemoryAppender();
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(Mail).Assembly), memoria);
        // The null entry checks that empty slots in the attachment list are tolerated.
        ArrayList adjuntos = new ArrayList { Attachment.CreateAttachmentFromString("hola", "adjunto.txt"), null };
        long codigo = -1;
        // The trailing ';' and the blanks in the copy list must yield exactly four trimmed
        // recipients, and "HIGH" must map to X-Priority 1.
        mail.enviarCorreo("de@prueba.com", "a@prueba.com;b@prueba.com;", "c@prueba.com; d@prueba.com; ", "  Asunto  ", "<b>hola</b>", true, "HIGH", adjuntos,
            "127.0.0.1", puerto, false, false, false, null, null, null, ref codigo, ref mensaje);
        Assert.Equal(0, codigo);
        Assert.Equal("Correo Enviado", mensaje);
        Assert.Equal(new[] { "a@prueba.com", "b@prueba.com", "c@prueba.com", "d@prueba.com" }, destinatarios);
        string correo = Assert.Single(recibidos);
        Assert.Contains("Subject: Asunto\r\n", correo);
        Assert.Contains("X-Priority: 1", correo);
        Assert.Contains("Importance: high", correo);
        Assert.Contains("text/html", correo);
        Assert.Contains("adjunto.txt", correo);
        string[] registro = memoria.GetEvents().Select(e => e.RenderedMessage).ToArray();
        Assert.Contains("Correo Enviado", registro);
        // The log may record the outcome but no address, subject or body text in readable form.
        Assert.DoesNotContain(registro, r => r.Contains("prueba.com") || r.Contains("Asunto") || r.Contains("hola"));
    }

    /// <summary>
    /// An unrecognised priority such as "urgente" must leave the message with no X-Priority header
    /// at all.
    /// </summary>
    [Theory]
    [InlineData("low", "X-Priority: 5")]
    [InlineData("urgente", null)]
    public void prioridadBajaODesconocida(string prioridad, string cabecera) {
        Assert.Equal(0, enviar(iniciarServidor(), prioridad: prioridad));
        string correo = Assert.Single(recibidos);
        Assert.Equal(cabecera != null, correo.Contains("X-Priority"));
        if (cabecera != null) {
            Assert.Contains(cabecera, correo);
        }
    }

    /// <summary>
    /// An empty or blank sender gives 444 and an empty or blank recipient gives 445, and nothing is
    /// delivered.
    /// </summary>
    [Theory]
    [InlineData("", "para@prueba.com", 444)]
    [InlineData("  ", "para@prueba.com", 444)]
    [InlineData("de@prueba.com", "", 445)]
    [InlineData("de@prueba.com", "  ", 445)]
    public void rechazaRemitenteODestinatarioVacio(string from, string to, long esperado) {
        Assert.Equal(esperado, enviar(iniciarServidor(), from, to));
        Assert.Empty(recibidos);
    }

    [Fact]
    public void fallaConExcepcionYDevuelveLosAdjuntos() {
        ArrayList adjuntos = new ArrayList { Attachment.CreateAttachmentFromString("hola", "adjunto.txt") };
        // Nothing listens on the released port, so the send fails with 666. Reusing the same
        // attachments afterwards shows the failure leaves them readable.
        Assert.Equal(666, enviar(puertoLibre(), adjuntos: adjuntos));
        Assert.StartsWith("EXCEPCION ", mensaje);
        Assert.Equal(0, enviar(iniciarServidor(), adjuntos: adjuntos));
        Assert.Contains("adjunto.txt", Assert.Single(recibidos));
    }

    [Fact]
    public void enviaPorSslValidandoONoElCertificado() {
        using RSA rsa = RSA.Create(2048);
        // A self-signed certificate is valid one day on either side of now, and it fails normal
        // chain validation.
        X509Certificate2 certificado = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        int puerto = iniciarServidor(certificado);
        // A plain SmtpClient with default validation rejects the self-signed certificate, which
        // yields false.
        Func<bool> aceptaOtraConexion = () => {
            try {
                new SmtpClient("127.0.0.1", puerto) { EnableSsl = true }.Send("de@prueba.com", "para@prueba.com", "otro", "otro");
                return true;
            } catch (AuthenticationException) {
                return false;
            }
        };
        bool aceptada = true;
        long otro = -1;
        // This runs on another thread while the non-validating send is in progress. Both the
        // SmtpClient connection and the validating enviarCorreo call must still reject the
        // certificate.
        Thread hilo = new Thread(() => {
            aceptada = aceptaOtraConexion();
            otro = enviar(puerto, ssl: true, validar: true);
        });
        AdjuntosConGancho adjuntos = new AdjuntosConGancho { gancho = () => { hilo.Start(); hilo.Join(); } };
        Assert.Equal(0, enviar(puerto, adjuntos: adjuntos, ssl: true));
        Assert.True(seguro);
        Assert.False(aceptada);
        Assert.Equal(666, otro);
        // After the send, validation must also still be in force on this thread.
        Assert.False(aceptaOtraConexion());
        Assert.Equal(666, enviar(puerto, ssl: true, validar: true));
        // Only the non-validating message reached the server.
        Assert.Single(recibidos);
    }

    //Corre el gancho en medio de enviarCorreo, cuando este lee los adjuntos
    private class AdjuntosConGancho : ArrayList {
        public Action gancho;

        /// <summary>
        /// The hook runs on the first read of Count and is cleared, so it runs only once.
        /// </summary>
        public override int Count { get { gancho?.Invoke(); gancho = null; return base.Count; } }
    }

    [Theory]
    [InlineData(true, null, "usuario")]
    [InlineData(true, "DOMINIO", "DOMINIO\\usuario")]
    [InlineData(false, "DOMINIO", null)]
    public void autenticaConUsuarioYDominio(bool autenticar, string dominio, string esperado) {
        Assert.Equal(0, enviar(iniciarServidor(), autenticar: autenticar, dominio: dominio));
        Assert.Equal(esperado, usuario);
        Assert.Equal(esperado == null ? null : "secreto", clave);
    }
}
