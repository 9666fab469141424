/*
 * Describes one furnace tech cycle by its operation code and its start and end times, and gives
 * each code the Russian name that reports print.
 */
using System;
using System.Collections.Generic;

namespace DataClients
{
    public class TechCycle
    {
        /// <summary>
        /// Codes 3, 4 and 18 to 24 have no member; casting such a number still yields an Operation,
        /// but Names.techCycle has no entry for it.
        /// </summary>
        public enum Operation
        {
            end_cycle = 0,
            unloading_loading = 1,
            vac_priv = 2,
            priv = 5,
            cool_priv = 6,
            look_priv = 7,
            vac_plav = 8,
            melt_bath = 9,
            plav = 10,
            VUR = 11,
            cool_plav = 12,
            unload_kit = 13,
            vac_oplav = 14,
            oplav = 15,
            cool_oplav = 16,
            flow_metal = 17,
            check_protect = 25,
        }

        public Operation index;
        public DateTime start;
        public DateTime end;
    }

    /// <summary>
    /// techCycle is keyed by the same 17 numbers as Operation, so (int)index finds a name for every
    /// member.
    /// </summary>
    public static class Names
    {
        /// <summary>
        /// Operation names by their number, as the reports print them.
        /// </summary>
        public static readonly Dictionary<int, String> techCycle = new Dictionary<int, String>
        {
            { 0, "Окончание цикла" },
            { 1, "Выгрузка и загрузка шихты" },
            { 2, "Откачка перед приваркой" },
            { 5, "Приварка" },
            { 6, "Охлаждение после приварки" },
            { 7, "Смотровое окно" },
            { 8, "Откачка печи" },
            { 9, "Расплав ванны" },
            { 10, "Плавка" },
            { 11, "Перезаправка" },
            { 12, "Охлаждение печи" },
            { 13, "Разгрузка контейнера" },
            { 14, "Откачка после оплавления" },
            { 15, "Оплавление слитка" },
            { 16, "Охлаждение слитка" },
            { 17, "Слив металла" },
            { 25, "Контроль сопротивлений" },
        };
    }
}
