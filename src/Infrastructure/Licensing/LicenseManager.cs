/*
 * Handles license activation, the free trial and unbinding the license from this computer through
 * the license server, and reads back the saved license. Each request method first checks the
 * required fields and then posts to the server through ServidorWelveVia.Pedir. It returns null on
 * success, or a message for the window's status line. Activation and trial confirmation go through
 * PedirLicenca, which writes the returned token to Arquivo. ConfirmarDesvinculo deletes that file
 * once the server accepts, and LicencaAtual reads it back, so that one file is the state shared by
 * all of them.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WelveVia.Infrastructure.Licensing;

// A licença do WelveVia: ativação, teste gratuito e troca de computador pelo servidor de licenças.
// Cada pedido devolve null quando deu certo, ou a mensagem para a linha de status da janela.
public static class LicenseManager
{
    /// <summary>
    /// Erro returns this when Pedir gives null, meaning the server did not answer at all, as
    /// opposed to answering with a refusal.
    /// </summary>
    private const string SemConexao =
        "Não foi possível falar com o servidor de licenças. Verifique a conexão e tente de novo.";

    /// <summary>
    /// Rebuilt on every access under the user's roaming ApplicationData. PedirLicenca writes this
    /// path, LicencaAtual reads it and ConfirmarDesvinculo deletes it.
    /// </summary>
    private static string Arquivo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelveVia", "licenca.json");

    public static string AtivarComChave(string chave, string email)
    {
        // The first failing check wins: with both fields blank, only the key message is returned.
        var erro = Exigir(chave, "Informe a chave da licença.") ?? Exigir(email, "Informe o e-mail.");
        if (erro != null)
        {
            return erro;
        }

        // Key and email are trimmed before sending, and the machine name goes with every request.
        return PedirLicenca("licenca/ativar", new { chave = chave.Trim(), email = email.Trim(), maquina = Environment.MachineName });
    }

    public static string PedirCodigoTeste(string email)
    {
        // Only asks for the trial code; nothing is saved until ConfirmarCodigoTeste succeeds.
        return Exigir(email, "Informe o e-mail.")
            ?? Erro(ServidorWelveVia.Pedir("licenca/teste/codigo", new { email = email.Trim(), maquina = Environment.MachineName }));
    }

    public static string ConfirmarCodigoTeste(string email, string codigo)
    {
        var erro = Exigir(email, "Informe o e-mail.");
        if (erro != null)
        {
            return erro;
        }

        // The code is sent as typed, without trimming.
        return PedirLicenca("licenca/teste/confirmar",
            new { email = email.Trim(), codigo, maquina = Environment.MachineName });
    }

    public static string PedirCodigoDesvinculo(string chave, string email)
    {
        return Exigir(chave, "Informe a chave da licença.") ?? Exigir(email, "Informe o e-mail.")
            ?? Erro(ServidorWelveVia.Pedir("licenca/desvinculo/codigo",
                new { chave = chave.Trim(), email = email.Trim(), maquina = Environment.MachineName }));
    }

    public static string ConfirmarDesvinculo(string chave, string email, string codigo)
    {
        var erro = Exigir(chave, "Informe a chave da licença.") ?? Exigir(email, "Informe o e-mail.");
        if (erro != null)
        {
            return erro;
        }

        // The local file is deleted only after the server has accepted the unbinding.
        erro = Erro(ServidorWelveVia.Pedir("licenca/desvinculo/confirmar",
            new { chave = chave.Trim(), email = email.Trim(), codigo, maquina = Environment.MachineName }));
        if (erro != null)
        {
            return erro;
        }

        try
        {
            // File.Delete raises no error when the file itself is absent.
            File.Delete(Arquivo);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // At this point the server has already released the license, so the message reports
            // that half of the work is done.
            return "A licença foi liberada, mas não foi possível apagá-la deste computador.";
        }

        return null;
    }

    // A licença salva; null quando não há, não dá para ler ou já venceu.
    public static LicenseToken LicencaAtual()
    {
        LicenseToken token;
        try
        {
            // Uses the same options as the write in PedirLicenca, so the property names match the
            // saved file.
            token = JsonSerializer.Deserialize<LicenseToken>(File.ReadAllText(Arquivo), ServidorWelveVia.Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        // A file containing the JSON literal null deserializes to null without an exception.
        if (token == null)
        {
            return null;
        }

        // A token without an expiry never expires here. At the exact second of expiry it already
        // counts as expired: with LicencaExpiraEm 1000 and the clock at 1000, this returns null.
        if (token.LicencaExpiraEm.HasValue && token.LicencaExpiraEm.Value <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return null;
        }

        return token;
    }

    private static string Exigir(string valor, string mensagem)
    {
        // Blank and whitespace-only input both count as missing.
        return string.IsNullOrWhiteSpace(valor) ? mensagem : null;
    }

    // Null quando o servidor aceitou; senão a mensagem dele, ou a de sem conexão.
    private static string Erro(ServidorWelveVia.Resposta resposta)
    {
        if (resposta == null)
        {
            return SemConexao;
        }

        // A refusal shows the server's "mensagem" field when it is a string; otherwise it shows
        // the generic text.
        return resposta.Ok
            ? null
            : resposta.Texto("mensagem") ?? "O servidor de licenças recusou o pedido. Tente de novo mais tarde.";
    }

    // Pede uma licença ao servidor e salva a que ele devolver.
    private static string PedirLicenca(string caminho, object dados)
    {
        var resposta = ServidorWelveVia.Pedir(caminho, dados);
        var erro = Erro(resposta);
        if (erro != null)
        {
            return erro;
        }

        try
        {
            // Erro returning null guarantees resposta is non-null here. When the body was not
            // JSON, Corpo is the default element, and reading it throws InvalidOperationException,
            // which is caught below.
            var token = resposta.Corpo.Deserialize<LicenseToken>(ServidorWelveVia.Json);
            if (token == null)
            {
                return "O servidor de licenças mandou uma resposta inválida.";
            }

            // Creates the WelveVia folder on first use; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            // Replaces any license saved before, re-serialized with the shared options.
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(token, ServidorWelveVia.Json));
            return null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return "O servidor de licenças mandou uma resposta inválida.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Não foi possível salvar a licença neste computador.";
        }
    }
}
