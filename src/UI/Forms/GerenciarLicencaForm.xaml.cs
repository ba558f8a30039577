/*
 * Shows the details of an existing license and runs a two-step flow that releases the license from
 * this computer. The constructor fills the labels from the token: type, masked e-mail, masked key,
 * expiry date, and the installed plugin version with any newer one. OnTrocar handles both steps:
 * the first click asks LicenseManager to e-mail a code. Once _aguardandoCodigo is set, a click
 * with a six-character code confirms the release. Each server call runs on Task.Run, and a null
 * error string means success.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Input;

using WelveVia.Infrastructure.Licensing;
using WelveVia.Infrastructure.Updates;

public partial class GerenciarLicencaForm
{
    /// <summary>
    /// OnTrocar reads the key and e-mail from this token for both server calls.
    /// </summary>
    private readonly LicenseToken _token;

    /// <summary>
    /// Set once a code has been sent, and never cleared here. It skips the confirmation dialog on
    /// later clicks and makes a click with a six-character code confirm.
    /// </summary>
    private bool _aguardandoCodigo;

    // aberta de propósito no passo de troca ("Enviar código")
    internal GerenciarLicencaForm(LicenseToken token, bool iniciarTroca = false)
    {
        _token = token;
        InitializeComponent();

        // Trial status is checked first; any Tipo other than "adicional" is shown as the standard
        // license.
        UIe_tb_tipo.Text = token.Teste
            ? "Teste gratuito"
            : token.Tipo == "adicional"
                ? "Licença adicional (anual)"
                : "Licença padrão (anual)";
        UIe_tb_email.Text = string.IsNullOrEmpty(token.Email) ? "" : "E-mail: " + MascararEmail(token.Email);
        UIe_tb_chave.Text = token.Teste ? "" : "Chave: " + MascararChave(token.Chave);
        if (token.LicencaExpiraEm.HasValue)
        {
            // The expiry is in Unix seconds and is shown as a local date, for example 31/12/2025.
            DateTime expira = DateTimeOffset.FromUnixTimeSeconds(token.LicencaExpiraEm.Value).LocalDateTime;
            UIe_tb_validade.Text = (token.Teste ? "Teste até: " : "Válida até: ") + expira.ToString("dd/MM/yyyy");
        }

        UIe_tb_versao.Text = "Plugin versão " + AtualizacaoPlugin.VersaoInstalada()
            + (AtualizacaoPlugin.HaVersaoNova(out string vNova)
                ? " · nova versão disponível: " + vNova
                : " · atualizado");

        // teste não troca de máquina; sem e-mail também não há como
        if (token.Teste || string.IsNullOrEmpty(token.Email))
        {
            // Returning here also skips the iniciarTroca hookup, so for a trial token the window
            // only shows details.
            UIe_btn_trocar.Visibility = Visibility.Collapsed;
            return;
        }

        if (iniciarTroca)
        {
            // Deferred to Loaded so the window has a handle to own the confirmation dialog; the
            // null event args are not read by OnTrocar.
            Loaded += (_, _) => OnTrocar(this, null);
        }
    }

    // nome@...  ->  n***@...
    private static string MascararEmail(string email)
    {
        int at = email.IndexOf('@');
        return at > 1 ? email.Substring(0, 1) + "***" + email.Substring(at) : email;
    }

    // WELVEVIA-****-****-ABCD
    private static string MascararChave(string chave)
    {
        if (string.IsNullOrEmpty(chave) || chave.Length < 4)
        {
            return "";
        }

        // The prefix is fixed text and only the last four characters come from the key.
        return "WELVEVIA-****-****-" + chave.Substring(chave.Length - 4);
    }

    private void Status(string texto, string cor)
    {
        UIe_tb_status.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cor);
        UIe_tb_status.Text = texto;
    }

    // 1º clique: pede o código ao servidor (só com o e-mail da licença).
    // Digitado o código: 2º clique confirma e libera a vaga da máquina.
    private async void OnTrocar(object sender, System.Windows.RoutedEventArgs e)
    {
        var codigo = UIe_txt_codigo.Text.Trim();
        // The code counts only while waiting and when it is exactly six characters after trimming.
        // Otherwise the click requests a new code.
        var confirmar = _aguardandoCodigo && codigo.Length == 6;

        if (!_aguardandoCodigo)
        {
            if (!AlertaForm.Confirmar(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                "WelveVia",
                "Para usar a licença em outro computador, este deixará de ter acesso.\n"
                    + "Enviaremos um código ao e-mail da licença. Continuar?",
                "Trocar de computador"))
            {
                return;
            }
        }

        Status(confirmar ? "Confirmando o código, aguarde..." : "Enviando o código ao e-mail da licença...", "#7A6A78");
        // Disabled during the server call. It is re-enabled at the end, except after a successful
        // release, where the button is hidden.
        UIe_btn_trocar.IsEnabled = false;

        // Copied into locals so the background lambda does not touch the form.
        var chave = _token.Chave;
        var email = _token.Email;
        string erro = confirmar
            ? await Task.Run(() => LicenseManager.ConfirmarDesvinculo(chave, email, codigo))
            : await Task.Run(() => LicenseManager.PedirCodigoDesvinculo(chave, email));

        if (erro == null && confirmar)
        {
            UIe_pnl_codigo.Visibility = Visibility.Collapsed;
            UIe_btn_trocar.Visibility = Visibility.Collapsed;
            Status("Licença liberada. Agora é só ativar no outro computador.", "#5B8A5B");
            return;
        }
        else if (erro == null)
        {
            _aguardandoCodigo = true;
            UIe_pnl_codigo.Visibility = Visibility.Visible;
            UIe_txt_codigo.Focus();
            UIe_btn_trocar.Content = "Confirmar código";
            Status("Enviamos um código para o e-mail da licença. Digite-o acima.", "#5B8A5B");
        }
        else
        {
            // The error text is shown as returned. _aguardandoCodigo is unchanged, so a failed
            // confirmation can be retried.
            Status(erro, "#B0457E");
        }

        UIe_btn_trocar.IsEnabled = true;
    }

    private void OnFechar(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is no longer pressed, and that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); }
    }
}
