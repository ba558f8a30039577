// Substituto do servidor do fabricante do WelveVia (licenças e atualizações), para testes e desenvolvimento.
// NUNCA concede licença: todo pedido em /licenca/... é recusado (403) com uma mensagem que diz isso.
// GET /versao responde {"versao", "url"} dados na linha de comando, ou 404 sem eles.
// Uso: Servidor [porta, 5080 se não vier] [versão mais nova] [endereço de download]
using System;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelveVia.Servidor;

public static class ServidorSubstituto
{
    public const string MensagemRecusa =
        "Este é o servidor substituto do WelveVia, só para testes: ele não concede licenças.";

    public static void Main(string[] args)
    {
        int porta = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var ouvinte = Iniciar(porta, args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
        Console.WriteLine($"Servidor substituto do WelveVia em http://localhost:{porta}/ (Ctrl+C para parar).");
        Thread.Sleep(Timeout.Infinite);
    }

    // Começa a atender em http://localhost:porta/; Close (ou Dispose) no HttpListener para.
    public static HttpListener Iniciar(int porta, string? versao = null, string? url = null)
    {
        var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add($"http://localhost:{porta}/");
        ouvinte.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = await ouvinte.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }

                Responder(contexto, versao, url);
            }
        });
        return ouvinte;
    }

    private static void Responder(HttpListenerContext contexto, string? versao, string? url)
    {
        var caminho = contexto.Request.Url!.AbsolutePath.TrimEnd('/');
        var (status, corpo) = caminho.StartsWith("/licenca/")
            ? (403, (object)new { mensagem = MensagemRecusa })
            : caminho == "/versao" && versao != null
                ? (200, (object)new { versao, url })
                : (404, (object)new { mensagem = "Não encontrado." });

        var bytes = JsonSerializer.SerializeToUtf8Bytes(corpo);
        contexto.Response.StatusCode = status;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        contexto.Response.ContentLength64 = bytes.Length;
        contexto.Response.OutputStream.Write(bytes);
        contexto.Response.Close();
    }
}
