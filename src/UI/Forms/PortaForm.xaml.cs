/*
 * Dialog in which the user picks a door type and the boneca in centimetres for the door command.
 * The constructor lists the type names passed in. OnConfirmar validates the input and fills the
 * result properties. The other close paths set Confirmado to false, so callers should read
 * TipoSelecionado and BonecaCm only when it is true.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;


public partial class PortaForm
{
    #region Propriedades de resultado

    public bool Confirmado { get; private set; }
    public string TipoSelecionado { get; private set; }
    /// <summary>
    /// Guaranteed finite and zero or more whenever Confirmado is true.
    /// </summary>
    public double BonecaCm { get; private set; }

    #endregion

    public PortaForm(IEnumerable<string> nomesTipos)
    {
        InitializeComponent();

        // Popula a lista de tipos de porta disponíveis no projeto
        foreach (string nome in nomesTipos)
        {
            UIe_lb_tipos.Items.Add(nome);
        }

        if (UIe_lb_tipos.Items.Count > 0)
        {
            // Preselects the first type.
            UIe_lb_tipos.SelectedIndex = 0;
        }
    }

    private void Alerta(string mensagem)
    {
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Porta", mensagem, "Aviso");
    }

    #region Eventos

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left button is pressed; that is
        // ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void OnFechar(object sender, RoutedEventArgs e)
    {
        Confirmado = false;
        Close();
    }

    private void OnCancelar(object sender, RoutedEventArgs e)
    {
        Confirmado = false;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Confirmado = false;
            Close();
        }
    }

    private void OnConfirmar(object sender, RoutedEventArgs e)
    {
        // 1. Extrai o tipo de porta selecionado na lista
        string tipoEscolhido = UIe_lb_tipos.SelectedItem as string;
        // A null selection also fails here.
        if (string.IsNullOrEmpty(tipoEscolhido))
        {
            Alerta("Selecione um tipo de porta na lista.");
            return;
        }

        // 2. Valida a boneca (trecho de parede entre o canto e a porta)
        if (!double.TryParse(
                UIe_txt_boneca.Text.Trim().Replace(",", "."),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double bonecaLida)
            || double.IsNaN(bonecaLida) || double.IsInfinity(bonecaLida) || bonecaLida < 0)
        {
            // Zero is allowed and negatives are rejected: "12,5" gives 12.5, "-1" fails. "NaN" and
            // "Infinity" parse under Float but are refused.
            Alerta("Boneca inválida. Digite um número maior ou igual a zero (ex.: 10 ou 12.5).");
            return;
        }

        // 3. Propaga os valores extraídos para a classe de comando
        TipoSelecionado = tipoEscolhido;
        BonecaCm = bonecaLida;

        Confirmado = true;
        // Results are already set, so the caller sees them as soon as ShowDialog returns.
        Close();
    }

    #endregion
}
