/*
 * Collects the rooms, a fixture type and a quantity per room for a lighting command.
 * AmbientesLista fills the room list from the level-grouped dictionary, handles "select all" and
 * reads the selection back. OnConfirmar checks the rooms, then the type, then the quantity,
 * stopping at the first failure with an alert. Only when all three pass does it copy the results
 * into the properties and set Confirmado, which the caller reads after the window closes.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.DB.Architecture;

public partial class LuminariaForm
{
    #region Propriedades de resultado

    public bool Confirmado { get; private set; }
    /// <summary>
    /// Stays an empty list unless OnConfirmar succeeds.
    /// </summary>
    public List<Room> AmbientesSelecionados { get; private set; }
    public string TipoSelecionado { get; private set; }
    public int QuantidadePorAmbiente { get; private set; }

    #endregion

    public LuminariaForm(
        Dictionary<string, List<Room>> ambientesPorNivel,
        IEnumerable<string> nomesTipos)
    {
        InitializeComponent();
        AmbientesSelecionados = new List<Room>();

        AmbientesLista.Popular(UIe_lb_ambientes, ambientesPorNivel, null);

        foreach (string nome in nomesTipos)
        {
            UIe_cb_tipo.Items.Add(nome);
        }

        // The first type is preselected. With no types, Confirm stops at the type check.
        if (UIe_cb_tipo.Items.Count > 0)
        {
            UIe_cb_tipo.SelectedIndex = 0;
        }
    }

    private void Alerta(string mensagem)
    {
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Luminária", mensagem, "Aviso");
    }

    #region Eventos

    private void OnSelecionarTodos(object sender, RoutedEventArgs e)
    {
        AmbientesLista.SelecionarTodos(UIe_lb_ambientes);
    }

    private void OnDesmarcarTodos(object sender, RoutedEventArgs e)
    {
        // Clears the selection on the ListBox directly, without the helper.
        UIe_lb_ambientes.UnselectAll();
    }

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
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
        List<Room> ambientesSelecionados = AmbientesLista.Selecionados(UIe_lb_ambientes);

        if (ambientesSelecionados.Count == 0)
        {
            Alerta("Selecione ao menos um ambiente.");
            return;
        }

        string tipoEscolhido = UIe_cb_tipo.SelectedItem as string;

        if (string.IsNullOrEmpty(tipoEscolhido))
        {
            Alerta("Selecione um tipo de luminária.");
            return;
        }

        // A comma is treated as a decimal point under the invariant culture, and Float also
        // accepts exponents, so "1e3" reads as 1000. NaN and infinity are rejected. The int cast
        // truncates, so "2,7" gives 2, while "0.5" gives 0 and is rejected.
        if (!double.TryParse(
                UIe_tb_quantidade.Text.Trim().Replace(",", "."),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double qtdLida)
            || double.IsNaN(qtdLida) || double.IsInfinity(qtdLida) || (int)qtdLida <= 0)
        {
            Alerta("Quantidade inválida. Informe um número inteiro maior que zero.");
            return;
        }

        AmbientesSelecionados = ambientesSelecionados;
        TipoSelecionado = tipoEscolhido;
        // Stores the same truncated value that was validated, e.g. 2 for "2,7".
        QuantidadePorAmbiente = (int)qtdLida;

        // This is the only place Confirmado becomes true; Close, Cancel and Escape all leave it
        // false.
        Confirmado = true;
        Close();
    }
    #endregion
}
