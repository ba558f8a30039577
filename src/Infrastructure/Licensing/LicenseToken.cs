namespace WelveVia.Infrastructure.Licensing;

// A licença que o servidor devolve numa ativação (ou no teste gratuito),
// salva em JSON na pasta de dados do usuário (WelveVia/licenca.json).
public class LicenseToken
{
    public string Chave { get; set; }

    public string Email { get; set; }

    // "padrao" ou "adicional"
    public string Tipo { get; set; }

    // teste gratuito
    public bool Teste { get; set; }

    // fim da licença, em segundos Unix
    public long? LicencaExpiraEm { get; set; }
}
