/*
 * Runs LicenseManager and AtualizacaoPlugin against ServidorSubstituto, started in this process on
 * a free port that WELVEVIA_SERVIDOR points to. The license file lives under XDG_CONFIG_HOME,
 * which is sent to a fresh temporary folder for each test. The tests cover four things: refused
 * requests pass on the server's message and leave a saved license untouched; an unreachable server
 * gives a connection message and writes nothing; an empty e-mail or key is rejected before any
 * request; and LicencaAtual returns only a readable, unexpired saved license. The update check is
 * true only when the server reports a version other than the installed one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using WelveVia.Infrastructure.Licensing;
using WelveVia.Infrastructure.Updates;
using WelveVia.Servidor;
using Xunit;

namespace WelveVia.Tests;

// Licença e atualização pelo servidor substituto (stubs/Servidor), rodando neste processo.
// Uma classe só: WELVEVIA_SERVIDOR e XDG_CONFIG_HOME valem para o processo inteiro.
public class LicencaTests : IDisposable
{
    /// <summary>
    /// Must match, word for word, what LicenseManager returns when nothing listens on the port.
    /// </summary>
    private const string SemConexao =
        "Não foi possível falar com o servidor de licenças. Verifique a conexão e tente de novo.";

    // a pasta de dados do usuário (ApplicationData no Linux) vai para uma pasta temporária
    private readonly string _dados = Directory.CreateTempSubdirectory("welvevia-").FullName;

    /// <summary>
    /// Where LicenseManager keeps the license; Salvar writes it directly to simulate an earlier
    /// activation.
    /// </summary>
    private string Arquivo => Path.Combine(_dados, "WelveVia", "licenca.json");

    public LicencaTests()
    {
        // Set before any test body runs, so every lookup of the data folder lands in this test's
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dados);
    }

    /// <summary>
    /// Both variables are cleared so the next test never inherits a closed port or a deleted
    /// folder. The folder is deleted recursively along with the license file.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("WELVEVIA_SERVIDOR", null);
        Directory.Delete(_dados, true);
    }

    /// <summary>
    /// Port 0 lets the operating system choose a free port. The listener is stopped at once so the
    /// port can be reused.
    /// </summary>
    private static int PortaLivre()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int porta = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return porta;
    }

    // Sem servidor: aponta para uma porta onde ninguém escuta.
    private static int Apontar()
    {
        int porta = PortaLivre();
        Environment.SetEnvironmentVariable("WELVEVIA_SERVIDOR", $"http://localhost:{porta}/");
        return porta;
    }

    /// <summary>
    /// Without a version, the server answers /versao with 404 and no URL is set. Disposing the
    /// returned listener stops it.
    /// </summary>
    private static HttpListener Servidor(string versao = null) =>
        ServidorSubstituto.Iniciar(Apontar(), versao, versao == null ? null : "https://exemplo.invalid/WelveVia.msi");

    /// <summary>
    /// expiraEm is in Unix seconds, in the same JSON field names that LicencaAtual reads back.
    /// </summary>
    private void Salvar(long expiraEm)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
        File.WriteAllText(Arquivo, "{\"chave\":\"WELVEVIA-1111-2222-3333\",\"email\":\"ana@exemplo.com\","
            + "\"tipo\":\"padrao\",\"teste\":false,\"licencaExpiraEm\":" + expiraEm + "}");
    }

    [Fact]
    public void PedidosRecusadosMostramAMensagemDoServidorENadaMuda()
    {
        // Thirty days ahead makes the saved license valid. The snapshot lets the test prove that
        // no refusal rewrites the file.
        Salvar(DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds());
        var antes = File.ReadAllText(Arquivo);
        // The server answers every /licenca/ path with 403 and MensagemRecusa, which each call
        // must return unchanged.
        using (Servidor())
        {
            Assert.Equal(ServidorSubstituto.MensagemRecusa, LicenseManager.AtivarComChave("WELVEVIA-9999", "ana@exemplo.com"));
            Assert.Equal(ServidorSubstituto.MensagemRecusa, LicenseManager.PedirCodigoTeste("ana@exemplo.com"));
            Assert.Equal(ServidorSubstituto.MensagemRecusa, LicenseManager.ConfirmarCodigoTeste("ana@exemplo.com", "123456"));
            Assert.Equal(ServidorSubstituto.MensagemRecusa, LicenseManager.PedirCodigoDesvinculo("WELVEVIA-1111", "ana@exemplo.com"));
            Assert.Equal(ServidorSubstituto.MensagemRecusa,
                LicenseManager.ConfirmarDesvinculo("WELVEVIA-1111", "ana@exemplo.com", "123456"));
        }

        Assert.Equal(antes, File.ReadAllText(Arquivo));
    }

    [Fact]
    public void SemServidorAMensagemDizQueNaoHouveConexao()
    {
        // Only points at a port, without starting a server, so any request fails to connect.
        Apontar();
        Assert.Equal(SemConexao, LicenseManager.AtivarComChave("WELVEVIA-9999", "ana@exemplo.com"));
        // A failed activation must not create a license file.
        Assert.False(File.Exists(Arquivo));
    }

    [Fact]
    public void EmailOuChaveVaziosSaoRecusadosSemPerguntarAoServidor()
    {
        Apontar();
        // Apontar makes any request that reached the network return SemConexao, so these messages
        // prove the input is checked first. An e-mail of only blanks counts as empty.
        Assert.Equal("Informe o e-mail.", LicenseManager.PedirCodigoTeste(" "));
        Assert.Equal("Informe o e-mail.", LicenseManager.AtivarComChave("WELVEVIA-9999", ""));
        Assert.Equal("Informe a chave da licença.", LicenseManager.AtivarComChave("", "ana@exemplo.com"));
    }

    [Fact]
    public void LicencaAtualSoDevolveUmaLicencaSalvaQueNaoVenceu()
    {
        // There is no file yet.
        Assert.Null(LicenseManager.LicencaAtual());

        // Expired yesterday, so it is ignored.
        Salvar(DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds());
        Assert.Null(LicenseManager.LicencaAtual());

        // Unreadable JSON gives null rather than an exception.
        File.WriteAllText(Arquivo, "{ corrompido");
        Assert.Null(LicenseManager.LicencaAtual());

        long expira = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        Salvar(expira);
        var token = LicenseManager.LicencaAtual();
        Assert.Equal("WELVEVIA-1111-2222-3333", token.Chave);
        Assert.Equal("ana@exemplo.com", token.Email);
        Assert.Equal("padrao", token.Tipo);
        Assert.False(token.Teste);
        Assert.Equal(expira, token.LicencaExpiraEm);
    }

    [Fact]
    public void HaVersaoNovaSoQuandoOServidorTemUmaMaisNova()
    {
        // 99.0.0 is above the installed version.
        using (Servidor("99.0.0"))
        {
            Assert.True(AtualizacaoPlugin.HaVersaoNova(out var nova));
            Assert.Equal("99.0.0", nova);
        }

        // An equal version is not reported as new.
        using (Servidor(AtualizacaoPlugin.VersaoInstalada()))
        {
            Assert.False(AtualizacaoPlugin.HaVersaoNova(out _));
        }

        // With no server, the check gives false and a null version.
        Apontar();
        Assert.False(AtualizacaoPlugin.HaVersaoNova(out var nenhuma));
        Assert.Null(nenhuma);
    }
}
