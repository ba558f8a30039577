namespace WelveVia.UI.Forms;

using System;
using System.Collections.Generic;
using System.Globalization;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;


public partial class SoleiraPisoForm
{
    private const double PesParaCm = 30.48;

    // Devolve a espessura do tipo de piso em pés (ou null quando o tipo não tem estrutura)
    private readonly Func<string, double?> _espessuraDoTipo;

    #region Propriedades de resultado

    public bool Confirmado { get; private set; }
    public string TipoSelecionado { get; private set; }
    public double OffsetCm { get; private set; }
    public bool AplicarDesnivel { get; private set; }
    public double DesnivelCm { get; private set; }

    #endregion

    public SoleiraPisoForm(IEnumerable<string> nomesTipos, Func<string, double?> espessuraDoTipo, double? espessuraInicial)
    {
        InitializeComponent();
        _espessuraDoTipo = espessuraDoTipo;

        // Espessura média das paredes das portas escolhidas (já em cm)
        UIe_tb_espessura_parede.Text = FormatarCm(espessuraInicial);

        // Popula a lista de tipos de piso; a seleção inicial já atualiza a espessura do tipo
        foreach (string nome in nomesTipos)
        {
            UIe_lb_tipos.Items.Add(nome);
        }

        if (UIe_lb_tipos.Items.Count > 0)
        {
            UIe_lb_tipos.SelectedIndex = 0;
        }
    }

    private static string FormatarCm(double? valorCm)
    {
        return valorCm.HasValue
            ? valorCm.Value.ToString("0.##", CultureInfo.InvariantCulture) + " cm"
            : "—";
    }

    private void Alerta(string mensagem)
    {
        WindowInteropHelper ajuda = new(this);
        AlertaForm.Mostrar(ajuda.Handle, "Soleira", mensagem, "Aviso");
    }

    private static bool LerNumero(string texto, out double valor)
    {
        return double.TryParse(
                texto.Trim().Replace(",", "."),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out valor)
            && !double.IsNaN(valor) && !double.IsInfinity(valor);
    }

    #region Eventos

    // Mostra a espessura do tipo escolhido (convertida de pés para cm)
    private void OnTipoSelecionado(object sender, SelectionChangedEventArgs e)
    {
        string tipo = UIe_lb_tipos.SelectedItem as string;
        double? espessuraPes = (tipo != null && _espessuraDoTipo != null) ? _espessuraDoTipo(tipo) : null;

        UIe_tb_espessura_tipo.Text = FormatarCm(espessuraPes.HasValue ? espessuraPes.Value * PesParaCm : null);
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
        // 1. Extrai o tipo de piso selecionado na lista
        string tipoEscolhido = UIe_lb_tipos.SelectedItem as string;
        if (string.IsNullOrEmpty(tipoEscolhido))
        {
            Alerta("Selecione um tipo de piso na lista.");
            return;
        }

        // 2. Valida o deslocamento em relação ao nível
        if (!LerNumero(UIe_txt_offset.Text, out double offsetLido))
        {
            Alerta("Deslocamento inválido. Digite um número (ex.: 0 ou 2.5).");
            return;
        }

        // 3. Com o desnível marcado, valida a descida da borda da frente
        bool aplicar = UIe_chk_desnivel.IsChecked == true;
        double desnivelLido = 0.0;
        if (aplicar && (!LerNumero(UIe_txt_desnivel.Text, out desnivelLido) || desnivelLido <= 0))
        {
            Alerta("Desnível inválido. Digite um número maior que zero (ex.: 2 ou 1.5).");
            return;
        }

        // 4. Propaga os valores extraídos para a classe de comando
        TipoSelecionado = tipoEscolhido;
        OffsetCm = offsetLido;
        AplicarDesnivel = aplicar;
        DesnivelCm = aplicar ? desnivelLido : 0.0;

        Confirmado = true;
        Close();
    }

    #endregion
}
