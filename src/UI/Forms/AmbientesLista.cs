using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace WelveVia.UI.Forms
{
    public static class AmbientesLista
    {
        private static string NomeBruto(Room ambiente)
        {
            // Returns an empty string when the parameter is missing or unset, so sorting never
            // meets null.
            Parameter p = ambiente.get_Parameter(BuiltInParameter.ROOM_NAME);
            return p?.AsString() ?? "";
        }

        // Fallback quando o ambiente está sem nome (evita item vazio na lista).
        public static string NomeAmbiente(Room ambiente)
        {
            string nome = NomeBruto(ambiente);
            return nome.Length > 0 ? nome : "Ambiente sem nome";
        }

        // Popula o ListBox agrupando os ambientes por nível (cabeçalho não selecionável).
        // Ambientes em 'selecionadosIniciais' chegam pré-marcados (pré-processamento).
        public static void Popular(
            ListBox lista,
            Dictionary<string, List<Room>> ambientesPorNivel,
            IEnumerable<Room> selecionadosIniciais)
        {
            // Rooms are matched by ElementId, so Room objects from another query still preselect.
            // A null argument means nothing is preselected.
            var iniciais = new HashSet<ElementId>(
                (selecionadosIniciais ?? Enumerable.Empty<Room>()).Select(a => a.Id));

            // Ordinal order compares code points, so "Nível 10" sorts before "Nível 2" and
            // capitals before lowercase.
            foreach (string nivel in ambientesPorNivel.Keys.OrderBy(n => n, StringComparer.Ordinal))
            {
                // Cabeçalho do grupo: não clicável, não entra na seleção
                lista.Items.Add(new ListBoxItem
                {
                    Content   = "— " + nivel + " —",
                    IsEnabled = false,
                    Tag       = null
                });

                // Sorts by the raw name, so unnamed rooms (empty string) come first within each
                // level.
                foreach (Room amb in ambientesPorNivel[nivel].OrderBy(r => NomeBruto(r), StringComparer.Ordinal))
                {
                    var item = new ListBoxItem
                    {
                        Content = "     " + NomeAmbiente(amb),
                        Tag     = amb
                    };
                    if (iniciais.Contains(amb.Id)) item.IsSelected = true;
                    lista.Items.Add(item);
                }
            }
        }

        // Retorna apenas os ambientes dos itens selecionados (cabeçalhos têm Tag null e são ignorados)
        public static List<Room> Selecionados(ListBox lista)
        {
            return lista.SelectedItems.Cast<ListBoxItem>()
                .Select(i => i.Tag as Room)
                .Where(r => r != null)
                .ToList();
        }

        public static void SelecionarTodos(ListBox lista)
        {
            // Header items have a null Tag and are skipped, so only rooms get selected.
            foreach (ListBoxItem item in lista.Items)
                if (item.Tag != null) item.IsSelected = true;
        }
    }
}
