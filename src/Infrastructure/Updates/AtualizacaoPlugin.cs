using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Interop;
using WelveVia.UI.Forms;

namespace WelveVia.Infrastructure.Updates;

// Versão do plugin e aviso de versão nova, perguntada ao servidor do fabricante (GET versao).
// Só OferecerAtualizacao usa o WPF: o resto roda onde não há WPF.
public static class AtualizacaoPlugin
{
    private static string ArquivoLembrar => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelveVia", "lembrar.txt");

    // major.minor.build da DLL do plugin
    public static string VersaoInstalada()
    {
        return typeof(AtualizacaoPlugin).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    // vNova: a versão mais nova que o servidor conhece; null quando ele não responde ou não tem.
    public static bool HaVersaoNova(out string vNova)
    {
        return VersaoNova(out vNova, out _);
    }

    // Na abertura do Revit: oferece baixar a versão nova, a não ser que o usuário tenha pedido para lembrar depois.
    public static void OferecerAtualizacao(IntPtr donoHandle)
    {
        if (DateTime.Today < LembrarEm() || !VersaoNova(out string vNova, out string url))
        {
            return;
        }

        var form = new AtualizacaoForm("Nova versão do WelveVia",
            "A versão " + vNova + " do WelveVia está disponível. Você usa a versão " + VersaoInstalada() + ".");
        new WindowInteropHelper(form).Owner = donoHandle;
        form.ShowDialog();

        if (!form.Baixar)
        {
            SalvarLembrete(DateTime.Today.AddDays(form.DiasParaLembrar));
        }
        else if (!string.IsNullOrEmpty(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Win32Exception) { }
        }
    }

    private static bool VersaoNova(out string versao, out string url)
    {
        var resposta = ServidorWelveVia.Pedir("versao");
        versao = resposta?.Ok == true ? resposta.Texto("versao") : null;
        url = versao != null ? resposta.Texto("url") : null;
        if (!Version.TryParse(versao, out var nova))
        {
            versao = url = null;
            return false;
        }

        return nova > Version.Parse(VersaoInstalada());
    }

    // o dia guardado em "lembrar depois"; MinValue quando não há
    private static DateTime LembrarEm()
    {
        try
        {
            return DateTime.TryParseExact(File.ReadAllText(ArquivoLembrar).Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia) ? dia : DateTime.MinValue;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return DateTime.MinValue;
        }
    }

    private static void SalvarLembrete(DateTime dia)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoLembrar));
            File.WriteAllText(ArquivoLembrar, dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
