using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace WelveVia.Revit.Commands
{
    // Representa um pedaço da borda do ambiente.
    // Se a borda é o eixo de uma parede: Parede é a parede.
    // Caso contrário (vão aberto, limite de cômodo): só a curva vale.
    internal class TrechoContorno
    {
        public Wall Parede;
        public bool EhParede;
        public Curve Curva;

        // Identifica a parede de origem (ou do projeto ou vinculada).
        // Trechos com a mesma chave e contíguos são a mesma parede dividida
        // por via dos limites de ambiente, e voltam a ser uma curva só.
        public string Chave;
    }

    internal static class ContornoAmbientes
    {
        // Tolerância em pés (~1 cm) para considerar que duas curvas são
        // contíguas.
        private const double ToleranciaPontoPes = 0.033;

        // Une segmentos consecutivos da MESMA parede num segmento só.
        // O resultado vai do início do primeiro trecho ao fim do último.
        public static List<TrechoContorno> UnirTrechosDaMesmaParede(
            List<TrechoContorno> trechos
        )
        {
            List<TrechoContorno> resultado = new List<TrechoContorno>();
            foreach (TrechoContorno t in trechos)
            {
                // Each piece is compared with the already merged tail, so a run of pieces chains
                // into one line.
                if (resultado.Count > 0 && PodeUnir(resultado[resultado.Count - 1], t))
                {
                    resultado[resultado.Count - 1] = Unir(
                        resultado[resultado.Count - 1],
                        t
                    );
                    continue;
                }

                resultado.Add(t);
            }

            // Volta: o último pode ser o mesmo trecho que o primeiro partido
            // pelo mesmo limite (a parede cruza a origem da lista).
            if (resultado.Count > 1
                && PodeUnir(resultado[resultado.Count - 1], resultado[0]))
            {
                // The last piece comes first in the call, so the merged line starts at the last
                // piece's start and ends at the first piece's end.
                resultado[0] = Unir(resultado[resultado.Count - 1], resultado[0]);
                resultado.RemoveAt(resultado.Count - 1);
            }

            return resultado;
        }

        private static bool PodeUnir(TrechoContorno a, TrechoContorno b)
        {
            if (!a.EhParede || !b.EhParede) return false;
            // A null or empty key never merges. Non-wall segments get a null key.
            if (string.IsNullOrEmpty(a.Chave) || a.Chave != b.Chave) return false;

            Line va = a.Curva as Line;
            Line vb = b.Curva as Line;
            // Only straight lines merge. Arcs stay as they are.
            if (va == null || vb == null) return false;

            // Contíguos: o fim de um é o início do outro.
            if (va.GetEndPoint(1).DistanceTo(vb.GetEndPoint(0)) > ToleranciaPontoPes)
                return false;

            // Mesma direção: paralelos e no mesmo sentido.
            XYZ da = va.Direction;
            XYZ db = vb.Direction;
            // Line directions are unit vectors, so this XY cross product is the sine of the angle
            // between them; 0.001 allows about 0.06 degrees. Z is ignored.
            if (Math.Abs(da.X * db.Y - da.Y * db.X) >= 0.001) return false;
            // A positive dot product rejects opposite directions, so a wall that turns back on
            // itself stays split.
            if (da.X * db.X + da.Y * db.Y <= 0) return false;
            return true;
        }

        private static TrechoContorno Unir(TrechoContorno a, TrechoContorno b)
        {
            return new TrechoContorno
            {
                Parede = a.Parede,
                EhParede = true,
                Chave = a.Chave,
                Curva = Line.CreateBound(
                    ((Line)a.Curva).GetEndPoint(0),
                    ((Line)b.Curva).GetEndPoint(1)
                ),
            };
        }

        // Chave para agrupar os trechos da mesma parede. Parede do projeto
        // e parede vinculada podem compartilhar ElementId numérico, então o
        // link entra na chave.
        public static string ChaveDaParede(BoundarySegment segmento,
                                           bool ehParedeDoProjeto, bool ehParede)
        {
            if (!ehParede) return null;
            // The "V" and "P" prefixes keep linked and project keys apart even when the numeric
            // ids match.
            if (!ehParedeDoProjeto)
                return "V" + segmento.ElementId?.ToString()
                       + ":" + segmento.LinkElementId?.ToString();
            return "P" + segmento.ElementId?.ToString();
        }
    }
}
