/*
 * Shows a list of doors, each with its label as the item text and its FamilyInstance kept in the
 * item's Tag, and lets the user choose some of them. Callers read Confirmado and
 * PortasSelecionadas once the window has closed. Closing through cancel, the close button or
 * Escape leaves Confirmado false. OnConfirmar closes the window only when at least one door is
 * selected; otherwise it shows an alert and keeps the window open.
 */
namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using Autodesk.Revit.DB;


public partial class SoleiraPortasForm
{
    #region Propriedades de resultado

    public bool Confirmado { get; private set; }
    public List<FamilyInstance> PortasSelecionadas { get; private set; }

    #endregion

    public SoleiraPortasForm(IEnumerable<KeyValuePair<FamilyInstance, string>> portas)
    {
        InitializeComponent();
        // Starts as an empty list, so a caller that reads it after a cancel gets no doors rather
        // than null.
        PortasSelecionadas = new List<FamilyInstance>();

        // Cada porta vira um item da lista: o rótulo aparece, a porta fica guardada no Tag
        foreach (KeyValuePair<FamilyInstance, string> porta in portas)
        {
            UIe_lb_portas.Items.Add(new ListBoxItem
            {
                Content = porta.Value,
                Tag = porta.Key
            });
        }
    }

    private void Alerta(string mensagem)
    {
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Soleira", mensagem, "Aviso");
    }

    #region Eventos

    private void OnSelecionarTodos(object sender, RoutedEventArgs e)
    {
        UIe_lb_portas.SelectAll();
    }

    private void OnDesmarcarTodos(object sender, RoutedEventArgs e)
    {
        UIe_lb_portas.UnselectAll();
    }

    private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left mouse button is not pressed, so
        // that error is swallowed and the drag simply doesn't start.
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
        // Recupera as portas guardadas no Tag dos itens selecionados
        List<FamilyInstance> portasEscolhidas = UIe_lb_portas.SelectedItems
            .Cast<ListBoxItem>()
            .Select(i => i.Tag as FamilyInstance)
            .Where(p => p != null)
            .ToList();

        // Tags that are not a FamilyInstance were dropped above. An empty result therefore means
        // nothing usable was chosen, and the window stays open for another try.
        if (portasEscolhidas.Count == 0)
        {
            Alerta("Selecione ao menos uma porta.");
            return;
        }

        PortasSelecionadas = portasEscolhidas;

        Confirmado = true;
        Close();
    }

    #endregion
}
