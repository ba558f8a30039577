/*
 * Dialog that collects a phase, a floor type and a height in centimetres for the ledge command.
 * The constructor fills both lists from the names the caller passes. OnConfirmar validates the
 * input and copies it into the result properties, and the caller reads them after ShowDialog
 * returns. Every close path except confirmation sets Confirmado to false, so the results are
 * meaningful only when Confirmado is true.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;


public partial class PeitorilForm
{
    #region Propriedades de resultado

    /// <summary>
    /// Starts false and becomes true only in OnConfirmar, after all checks pass.
    /// </summary>
    public bool Confirmado { get; private set; }
    public string FaseSelecionada { get; private set; }
    public string TipoPisoSelecionado { get; private set; }
    /// <summary>
    /// Any finite number is accepted, including zero and negative values.
    /// </summary>
    public double AlturaCm { get; private set; }

    #endregion

    public PeitorilForm(IEnumerable<string> nomesFases, IEnumerable<string> nomesTiposPiso)
    {
        InitializeComponent();

        // Popula as fases do projeto; a última da lista vem escolhida
        foreach (string fase in nomesFases)
        {
            UIe_cb_fase.Items.Add(fase);
        }

        if (UIe_cb_fase.Items.Count > 0)
        {
            // Preselects the last phase: with three phases, index 2.
            UIe_cb_fase.SelectedIndex = UIe_cb_fase.Items.Count - 1;
        }

        // Popula os tipos de piso que podem servir de peitoril
        foreach (string nome in nomesTiposPiso)
        {
            UIe_lb_tipos.Items.Add(nome);
        }

        if (UIe_lb_tipos.Items.Count > 0)
        {
            // The first floor type is preselected, so confirming immediately works whenever the
            // list is non-empty.
            UIe_lb_tipos.SelectedIndex = 0;
        }
    }

    private void Alerta(string mensagem)
    {
        // Uses this window's handle so the alert opens over the form.
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Peitoril", mensagem, "Aviso");
    }

    #region Eventos

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is not down; that case is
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
        // 1. Extrai a fase escolhida
        string faseEscolhida = UIe_cb_fase.SelectedItem as string;
        // SelectedItem is null when nothing is chosen, so the cast yields null.
        if (string.IsNullOrEmpty(faseEscolhida))
        {
            Alerta("Selecione uma fase.");
            return;
        }

        // 2. Extrai o tipo de piso selecionado na lista
        string tipoEscolhido = UIe_lb_tipos.SelectedItem as string;
        if (string.IsNullOrEmpty(tipoEscolhido))
        {
            Alerta("Selecione um tipo de piso na lista.");
            return;
        }

        // 3. Valida a altura do peitoril em relação ao nível
        if (!double.TryParse(
                UIe_txt_altura.Text.Trim().Replace(",", "."),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double alturaLida)
            || double.IsNaN(alturaLida) || double.IsInfinity(alturaLida))
        {
            // The comma becomes a dot, so "110,5" reads as 110.5 under the invariant culture. Text
            // such as "NaN" or "Infinity" parses but is rejected.
            Alerta("Altura inválida. Digite um número (ex.: 100 ou 110.5).");
            return;
        }

        // 4. Propaga os valores extraídos para a classe de comando
        FaseSelecionada = faseEscolhida;
        TipoPisoSelecionado = tipoEscolhido;
        // These are set only after every check passes, so a failed validation leaves the results
        // untouched.
        AlturaCm = alturaLida;

        Confirmado = true;
        // Closing ends ShowDialog, which returns control to the caller.
        Close();
    }

    #endregion
}
