/*
 * Activates the plugin either with a license key and e-mail, or with a trial confirmed by a code
 * sent to the e-mail. OnAtivar makes a single call to AtivarComChave. OnTeste has two steps: first
 * it requests a code, then a click with a six-character code confirms it. Server calls run on
 * Task.Run, and a null error string means success. On success, Ativada is set before Close so the
 * caller can read it.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Input;

using WelveVia.Infrastructure.Licensing;

public partial class LicencaForm
{
    /// <summary>
    /// Set after a trial code is sent. The e-mail is read again on each click, so confirmation uses
    /// whatever the field holds then.
    /// </summary>
    private bool _aguardandoCodigo;

    /// <summary>
    /// Stays false when the window is closed by Cancel, Escape or anything other than a successful
    /// activation.
    /// </summary>
    public bool Ativada { get; private set; }

    public LicencaForm()
    {
        InitializeComponent();
        Loaded += (_, _) => UIe_txt_email.Focus();
    }

    private async void OnAtivar(object sender, System.Windows.RoutedEventArgs e)
    {
        UIe_tb_status.Foreground =
            (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#7A6A78");
        UIe_tb_status.Text = "Validando licença, aguarde...";
        // Only the error branch re-enables the button, because success closes the window.
        UIe_btn_ativar.IsEnabled = false;

        // The key and e-mail are passed exactly as typed, without trimming.
        var chave = UIe_txt_chave.Text;
        var email = UIe_txt_email.Text;
        string erro = await Task.Run(() => LicenseManager.AtivarComChave(chave, email));

        if (erro == null)
        {
            Ativada = true;
            Close();
        }
        else
        {
            UIe_tb_status.Foreground =
                (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0457E");
            UIe_tb_status.Text = erro;
            UIe_btn_ativar.IsEnabled = true;
        }
    }

    private async void OnTeste(object sender, System.Windows.RoutedEventArgs e)
    {
        var email = UIe_txt_email.Text;
        var codigo = UIe_txt_codigo.Text.Trim();
        // A click confirms only when a code is awaited and the trimmed code has exactly six
        // characters. Otherwise it sends a new code.
        bool confirmar = _aguardandoCodigo && codigo.Length == 6;

        UIe_tb_status.Foreground =
            (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#7A6A78");
        UIe_tb_status.Text = confirmar
            ? "Confirmando o código, aguarde..."
            : "Enviando o código ao seu e-mail, aguarde...";
        // Both buttons are disabled so a key activation and a trial request cannot overlap.
        UIe_btn_ativar.IsEnabled = false;
        UIe_btn_teste.IsEnabled = false;

        string erro = confirmar
            ? await Task.Run(() => LicenseManager.ConfirmarCodigoTeste(email, codigo))
            : await Task.Run(() => LicenseManager.PedirCodigoTeste(email));

        if (erro == null && confirmar)
        {
            Ativada = true;
            Close();
            return;
        }
        else if (erro == null)
        {
            _aguardandoCodigo = true;
            UIe_pnl_codigo.Visibility = Visibility.Visible;
            // The field is cleared on every send, so a resent code starts empty.
            UIe_txt_codigo.Text = "";
            UIe_txt_codigo.Focus();
            UIe_btn_teste.Content = "Confirmar código";

            UIe_tb_status.Foreground =
                (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#5B8A5B");
            UIe_tb_status.Text = "Enviamos um código para " + email.Trim() + ". Digite-o acima.";
        }
        else
        {
            UIe_tb_status.Foreground =
                (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B0457E");
            UIe_tb_status.Text = erro;
        }

        // Reached after a code is sent or on an error, so both paths unlock the buttons.
        UIe_btn_ativar.IsEnabled = true;
        UIe_btn_teste.IsEnabled = true;
    }

    private void OnCancelar(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); }
    }
}
