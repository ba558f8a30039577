namespace WelveVia.Core.Models;

/// <summary>
/// Parâmetros de inserção de uma porta
/// </summary>
public class DoorParameters
{
    public string? TypeName { get; set; }
    public double BonecaGap { get; set; }
    public bool InvertOpening { get; set; }
    public bool InvertHinge { get; set; }

    /// <summary>
    /// Válido quando há um tipo e a boneca não é negativa
    /// </summary>
    public bool IsValid() => !string.IsNullOrEmpty(TypeName) && BonecaGap >= 0;
}
