/*
 * Asks whether to download an update now or be reminded later, and the caller reads Baixar and
 * DiasParaLembrar once the window closes. Downloading sets Baixar. Postponing or pressing Escape
 * leaves Baixar false and records the reminder delay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelveVia.UI.Forms
{
    public partial class AtualizacaoForm : Window
    {
        public bool Baixar { get; private set; }
        public int DiasParaLembrar { get; private set; } = 3;

        public AtualizacaoForm(string titulo, string texto)
        {
            InitializeComponent();

            UIe_tb_titulo.Text = titulo;
            UIe_tb_texto.Text  = texto;
        }

        private void OnBaixar(object sender, RoutedEventArgs e)
        {
            Baixar = true;
            Close();
        }

        private void OnDepois(object sender, RoutedEventArgs e)
        {
            // The Tag is converted to text before parsing, so string and numeric tags both work.
            // For example, Tag "7" gives 7, while no selection or a non-numeric Tag gives 3.
            if (UIe_cmb_lembrar.SelectedItem is ComboBoxItem item &&
                int.TryParse(Convert.ToString(item.Tag), out int dias))
                DiasParaLembrar = dias;
            else
                DiasParaLembrar = 3;

            Close();
        }

        private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch (InvalidOperationException) { }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape counts as postponing, so it also records the selected delay.
            if (e.Key == Key.Escape) { OnDepois(sender, e); }
        }
    }
}
