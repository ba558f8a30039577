/*
 * Shows a modal notice or yes/no question over a host window identified only by its native handle.
 * The constructor fills the title, subtitle and message, and for a question relabels the OK button
 * and shows the cancel button. Mostrar and Confirmar build the form, attach the owner and block on
 * ShowDialog. Confirmar reads Resposta only after the window closes, once a handler has set it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace WelveVia.UI.Forms
{
    public partial class AlertaForm : Window
    {
        /// <summary>
        /// Starts false, so Confirmar reports no unless OnConfirmar ran before the window closed.
        /// </summary>
        public bool Resposta { get; private set; }

        public AlertaForm(string titulo, string mensagem, string subtitulo, bool pergunta)
        {
            InitializeComponent();

            UIe_tb_titulo.Text    = titulo;
            UIe_tb_subtitulo.Text = subtitulo;
            UIe_tb_mensagem.Text  = mensagem;

            if (pergunta)
            {
                UIe_btn_ok.Content       = "Sim";
                UIe_btn_cancelar.Visibility = Visibility.Visible;
            }
            else
            {
                UIe_btn_cancelar.Visibility = Visibility.Collapsed;
            }
        }

        public static void Mostrar(IntPtr donoHandle, string titulo, string mensagem, string subtitulo = "Aviso")
        {
            var form = new AlertaForm(titulo, mensagem, subtitulo, pergunta: false);
            // Setting the owner through the native handle keeps the dialog tied to the host
            // window.
            new WindowInteropHelper(form).Owner = donoHandle;
            form.ShowDialog();
        }

        public static bool Confirmar(IntPtr donoHandle, string titulo, string mensagem, string subtitulo = "Confirmar")
        {
            var form = new AlertaForm(titulo, mensagem, subtitulo, pergunta: true);
            new WindowInteropHelper(form).Owner = donoHandle;
            form.ShowDialog();
            return form.Resposta;
        }

        private void OnArrastarJanela(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left mouse button is not pressed,
            // so that case is swallowed.
            try { DragMove(); } catch (InvalidOperationException) { }
        }

        private void OnConfirmar(object sender, RoutedEventArgs e)
        {
            Resposta = true;
            Close();
        }

        private void OnFechar(object sender, RoutedEventArgs e)
        {
            Resposta = false;
            Close();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Resposta = false; Close(); }
        }
    }
}
