using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelveVia.Infrastructure;

// O servidor do fabricante (licenças e atualizações), falando JSON por HTTP.
// O endereço é lido só aqui: a variável de ambiente WELVEVIA_SERVIDOR, ou http://localhost:5080/ sem ela.
internal static class ServidorWelveVia
{
    private const string EnderecoPadrao = "http://localhost:5080/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    // camelCase na ida e na volta; na leitura, maiúsculas e minúsculas tanto faz.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // A resposta do servidor: se ele aceitou (HTTP 2xx) e o JSON que mandou (Undefined quando não há).
    internal sealed record Resposta(bool Ok, JsonElement Corpo)
    {
        // O texto de um campo do JSON, ou null.
        internal string Texto(string campo) =>
            Corpo.ValueKind == JsonValueKind.Object
                && Corpo.TryGetProperty(campo, out var valor)
                && valor.ValueKind == JsonValueKind.String
                ? valor.GetString()
                : null;
    }

    // POST com os dados em JSON ou, sem dados, GET. Null quando o servidor não responde.
    internal static Resposta Pedir(string caminho, object dados = null)
    {
        try
        {
            using var pedido = new HttpRequestMessage(dados == null ? HttpMethod.Get : HttpMethod.Post, Endereco(caminho));
            if (dados != null)
            {
                pedido.Content = new StringContent(JsonSerializer.Serialize(dados, Json), Encoding.UTF8, "application/json");
            }

            using var resposta = Http.Send(pedido);
            using var corpo = resposta.Content.ReadAsStream();
            var json = default(JsonElement);
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                json = doc.RootElement.Clone();
            }
            catch (JsonException) { }

            return new Resposta(resposta.IsSuccessStatusCode, json);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or IOException or UriFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    private static Uri Endereco(string caminho)
    {
        var endereco = Environment.GetEnvironmentVariable("WELVEVIA_SERVIDOR");
        if (string.IsNullOrWhiteSpace(endereco))
        {
            endereco = EnderecoPadrao;
        }

        return new Uri(new Uri(endereco.Trim().TrimEnd('/') + "/"), caminho);
    }
}
