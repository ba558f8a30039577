namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;


public partial class LajeForm
{
    // Guarda a lista de todos os tipos disponíveis para filtragem na busca
    private readonly List<string> _todosTipos;

    // Guarda a referência das caixas de seleção criadas dinamicamente para evitar falhas de rolagem do WPF
    private readonly List<CheckBox> _caixasNiveis = new();

    #region Propriedades de resultado

    public bool Confirmado { get; private set; }
    public List<string> NiveisSelecionados { get; private set; }
    public string TipoSelecionado { get; private set; }
    public double DeslocamentoCm { get; private set; }

    #endregion

    public LajeForm(IEnumerable<string> nomesNiveis, IEnumerable<string> nomesTipos)
    {
        InitializeComponent();
        // The list starts empty, not null, so callers can read it after a cancel.
        NiveisSelecionados = new List<string>();

        // Recupera o estilo visual compartilhado de CheckBox definido no recurso da janela
        Style estiloCheckBox = (Style)Resources["NivelCheckBoxStyle"];

        // Gera as CheckBoxes dinamicamente dentro do StackPanel de modo seguro contra falhas do WPF
        foreach (string nivel in nomesNiveis)
        {
            CheckBox caixaDinamica = new CheckBox
            {
                Content = nivel,
                IsChecked = false,
                Style = estiloCheckBox
            };
            UIe_sp_niveis.Children.Add(caixaDinamica);
            _caixasNiveis.Add(caixaDinamica);
        }

        // Prepara e popula a lista de tipos de laje disponíveis no projeto
        _todosTipos = nomesTipos.ToList();
        PopularListaTipos(_todosTipos);
    }

    private void PopularListaTipos(IEnumerable<string> nomes)
    {
        UIe_lb_tipos.Items.Clear();
        foreach (string nome in nomes)
        {
            UIe_lb_tipos.Items.Add(nome);
        }

        if (UIe_lb_tipos.Items.Count > 0)
        {
            // Each repopulation resets the choice to the first item, so typing in the search
            // discards the earlier selection. An empty result leaves nothing selected, and
            // OnConfirmar rejects that.
            UIe_lb_tipos.SelectedIndex = 0;
        }
    }

    private void Alerta(string mensagem)
    {
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Laje", mensagem, "Aviso");
    }

    // Dispara a filtragem dinâmica da lista conforme o texto é digitado
    private void OnBuscarTipoTextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire during InitializeComponent, before _todosTipos has been assigned.
        if (_todosTipos == null) return;

        string termo = UIe_tb_buscar_tipo.Text.Trim().ToLowerInvariant();

        // The match is a case-insensitive substring, so "laje" keeps "Laje 12cm". An empty term
        // restores the full list.
        List<string> filtrados = termo.Length > 0
            ? _todosTipos.Where(n => n.ToLowerInvariant().Contains(termo)).ToList()
            : _todosTipos;

        PopularListaTipos(filtrados);
    }

    #region Eventos

    private void OnSelecionarTodos(object sender, RoutedEventArgs e)
    {
        // Marca todos os elementos visuais na memória da janela
        foreach (CheckBox caixa in _caixasNiveis)
        {
            caixa.IsChecked = true;
        }
    }

    private void OnDesmarcarTodos(object sender, RoutedEventArgs e)
    {
        // Desmarca todos os elementos visuais na memória da janela
        foreach (CheckBox caixa in _caixasNiveis)
        {
            caixa.IsChecked = false;
        }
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
        // 1. Percorre os elementos visuais na memória para extrair os níveis marcados com segurança
        List<string> niveisEscolhidos = _caixasNiveis
            .Where(c => c.IsChecked == true)
            .Select(c => (string)c.Content)
            .ToList();

        if (niveisEscolhidos.Count == 0)
        {
            Alerta("Selecione ao menos um nível.");
            return;
        }

        // 2. Valida o campo de deslocamento numérico
        if (!double.TryParse(
            UIe_tb_deslocamento.Text.Trim().Replace(",", "."),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double deslocamentoLido))
        {
            Alerta("Deslocamento inválido. Digite um número (ex.: 0 ou 2.5).");
            return;
        }

        // 3. Extrai o tipo de laje selecionado na lista
        string tipoEscolhido = UIe_lb_tipos.SelectedItem as string;
        if (string.IsNullOrEmpty(tipoEscolhido))
        {
            Alerta("Selecione um tipo de laje na lista.");
            return;
        }

        // 4. Propaga os valores extraídos de forma limpa para a classe de comando
        NiveisSelecionados = niveisEscolhidos;
        TipoSelecionado = tipoEscolhido;
        DeslocamentoCm = deslocamentoLido;

        Confirmado = true;
        Close();
    }

    #endregion
}
