/*
 * Sorts lead tasks by priority, then by next follow-up date, then by company name, for an ordered
 * task list.
 */
using CRM.Talvino.Web.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CRM.Talvino.Web.Controllers
{
    internal static class OrdenTareasExtensions
    {
        public static IOrderedEnumerable<TareaLeadItemViewModel> OrderByTareas(this IEnumerable<TareaLeadItemViewModel> items)
        {
            return items
                .OrderBy(i => i.Prioridad == "A" ? 0 : i.Prioridad == "B" ? 1 : 2)
                .ThenBy(i => i.FechaProximoSeguimiento ?? DateTime.MaxValue)
                .ThenBy(i => i.NombreEmpresa);
        }
    }
}
